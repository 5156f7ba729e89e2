/*
 * Checks that NodeInfo text round-trips. Text from ToString is parsed as if from a version 1.9
 * peer, and the serialized UTC form is parsed under the current protocol, keeping kind Utc. Text
 * with no endpoint gives a null EndPoint.
 */
using System;
using System.Net;
using Ixrodor.Providers.P2P;
using Xunit;

namespace Ixrodor.Tests
{
    public class NodeInfoTests
    {
        [Fact]
        public void TextIsParsedBackInLocalOrUniversalTime()
        {
            var time = new DateTime(2026, 12, 1, 10, 0, 0, 250, DateTimeKind.Utc);
            var node = new NodeInfo(new IPEndPoint(IPAddress.Loopback, 5001), time);

            // ToString writes local time, which peers before VersionToUseUtc send.
            var parsed = NodeInfo.Parse(node.ToString(), new Version(1, 9));
            Assert.Equal(node.EndPoint, parsed.EndPoint);
            Assert.Equal(time, parsed.UpdatedTime);

            // The 250 ms survive because the format keeps up to three fraction digits.
            parsed = NodeInfo.Parse("127.0.0.1:5001%" + Utility.Serialize(time), Protocol.CurrentVersion);
            Assert.Equal(time, parsed.UpdatedTime);
            Assert.Equal(DateTimeKind.Utc, parsed.UpdatedTime.Kind);

            Assert.Null(NodeInfo.Parse("no endpoint", Protocol.CurrentVersion).EndPoint);
        }
    }
}
