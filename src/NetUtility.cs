namespace Ixrodor
{
    using System;
    using System.Buffers.Binary;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Threading;

    public static class NetUtility
    {
        /// <summary>
        /// Base URL of the official server, ending with a slash (e.g. http://127.0.0.1:8080/);
        /// null when there is none.
        /// </summary>
        public static string OfficialServerUrl;

        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// "address:port", with an IPv4 address mapped to IPv6 (as dual-mode sockets report it)
        /// written as IPv4.
        /// </summary>
        public static string Serialize(IPEndPoint endpoint)
        {
            return new IPEndPoint(Unmap(endpoint.Address), endpoint.Port).ToString();
        }

        static IPAddress Unmap(IPAddress address)
        {
            return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        }

        /// <summary>
        /// Parses "address:port"; null when the text is no endpoint, unless throwOnError is set.
        /// </summary>
        public static IPEndPoint GetEndPoint(string text, bool throwOnError)
        {
            IPEndPoint endpoint;
            if (text != null && IPEndPoint.TryParse(text, out endpoint))
                return endpoint;
            if (throwOnError)
                throw new FormatException("not an endpoint: " + text);
            return null;
        }

        /// <summary>
        /// Reads a big-endian int; -1 when the stream ends first.
        /// </summary>
        public static int ReadIntAsNetworkOrder(Stream stream)
        {
            var bytes = Utility.ReadBytes(stream, 4);
            return bytes.Length < 4 ? -1 : BinaryPrimitives.ReadInt32BigEndian(bytes);
        }

        public static void WriteIntAsNetworkOrder(Stream stream, int value)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The local address this node uses towards the official server, as the server sees it
        /// unless a NAT lies between; null when there is no server or no route to it.
        /// </summary>
        public static IPAddress GetGlobalAddress()
        {
            try
            {
                var server = new Uri(OfficialServerUrl);
                var address = Dns.GetHostAddresses(server.Host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    probe.Connect(address, server.Port);   // a datagram socket sends nothing on connect
                    return ((IPEndPoint)probe.LocalEndPoint).Address;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether a peer at address from can reach an entry point at address to: loopback only
        /// from loopback, private only from private, a global address from anywhere. A null from
        /// stands for any peer.
        /// </summary>
        public static bool AreConnectable(IPAddress from, IPAddress to)
        {
            if (from == null)
                return true;
            from = Unmap(from);
            to = Unmap(to);
            if (IPAddress.IsLoopback(to))
                return IPAddress.IsLoopback(from);
            if (IsPrivate(to))
                return IsPrivate(from);
            return true;
        }

        static bool IsPrivate(IPAddress address)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork)
                return false;

            var b = address.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }

        /// <summary>
        /// GETs base URL + script + "?" + the parameters joined by "&amp;" from the official server;
        /// the body, or null on failure. An interrupt of the calling thread passes through.
        /// </summary>
        public static string QueryOfficialServer(string script, string[] parameters)
        {
            if (OfficialServerUrl == null)
                return null;
            try
            {
                return http.GetStringAsync(OfficialServerUrl + script + "?" + string.Join("&", parameters)).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (!(ex is ThreadInterruptedException))
            {
                return null;
            }
        }
    }
}
