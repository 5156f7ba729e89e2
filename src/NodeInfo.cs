/*
 * Records a known peer endpoint with the UTC time it was last updated, plus a Failed flag.
 * Equality and hashing look at the endpoint only, and ordering puts the newest time first. The
 * text form is the endpoint, '%', then the time. Serialize and Parse use local time instead of UTC
 * for peers below Protocol.VersionToUseUtc.
 */
namespace Ixrodor.Providers.P2P
{
    using System;
    using System.Net;

    class NodeInfo : IComparable<NodeInfo>
    {
        public readonly IPEndPoint EndPoint;
        public DateTime UpdatedTime;

        public bool Failed;

        public NodeInfo(IPEndPoint endpoint, DateTime time)
        {
            // Stored times must be UTC; a Local or Unspecified kind throws.
            if (time.Kind != DateTimeKind.Utc)
                throw new ArgumentException();

            this.EndPoint = endpoint;
            this.UpdatedTime = time;
        }

        public NodeInfo(IPEndPoint endpoint)
        {
            this.EndPoint = endpoint;
            this.UpdatedTime = Chronos.UtcNow;
        }

        /// <summary>
        /// Two entries with the same endpoint are equal even when their times or Failed differ, so
        /// collections keep one entry per endpoint.
        /// </summary>
        public override bool Equals(object obj)
        {
            return this.EndPoint.Equals(((NodeInfo)obj).EndPoint);
        }

        public override int GetHashCode()
        {
            return this.EndPoint.GetHashCode();
        }

        public override string ToString()
        {
            return NetUtility.Serialize(this.EndPoint) + "%" + Utility.Serialize(UpdatedTime.ToLocalTime());
        }

        public string Serialize(PeerSession session)
        {
            var time = this.UpdatedTime;
            // Peers below VersionToUseUtc expect local time text, so the UTC value is converted
            // before it is written.
            if (session.ProtocolVersion < Protocol.VersionToUseUtc)
                time = time.ToLocalTime();

            return NetUtility.Serialize(this.EndPoint) + "%" + Utility.Serialize(time);
        }

        public int CompareTo(NodeInfo other)
        {
            // The comparison is negated so that sorting yields the most recently updated node
            // first.
            return -this.UpdatedTime.CompareTo(other.UpdatedTime);
        }

        public static NodeInfo Parse(string text, Version protocolVersion)
        {
            // The last '%' is the separator, so any earlier '%' stays inside the endpoint text.
            var index = text.LastIndexOf('%');
            if (index < 0)
                return new NodeInfo(NetUtility.GetEndPoint(text, false), Chronos.UtcNow); // 日付なしは信用できないので... Chronos.UtcNowじゃなくてもいい気がする。

            var time = Utility.GetDateTime(text.Substring(index + 1));
            // Newer peers send UTC and the value is only tagged; older peers send local time,
            // which is tagged Local and then converted to UTC.
            if (protocolVersion >= Protocol.VersionToUseUtc)
                time = DateTime.SpecifyKind(time, DateTimeKind.Utc);
            else
                time = DateTime.SpecifyKind(time, DateTimeKind.Local).ToUniversalTime();

            return new NodeInfo(NetUtility.GetEndPoint(text.Substring(0, index), false), time);
        }
    }
}
