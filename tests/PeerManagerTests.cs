/*
 * Tests the peer manager by running several nodes on loopback and driving them through real TCP
 * connections. Some tests connect node to node, and some use hand-written byte streams, sent or
 * answered, to check the handshake. Each node created is added to one list, so the test class
 * disposes every node after each test. Most checks poll status counters, log counts and received
 * items with Node.Wait, because sessions exchange messages in the background after a connection is
 * made.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ixrodor;
using Ixrodor.Providers.P2P;
using Xunit;

namespace Ixrodor.Tests
{
    public class PeerManagerTests : IDisposable
    {
        /// <summary>
        /// Holds every node a test creates so Dispose can release it; tests that build a Node
        /// without listening add it here by hand.
        /// </summary>
        readonly List<Node> nodes = new List<Node>();
        static readonly ArticleKey Article = ArticleKey.Parse("http://localhost/board/1234567890");

        /// <summary>
        /// The node is registered before StartToListen, so it is still disposed if starting the
        /// listener throws.
        /// </summary>
        Node Listening()
        {
            var node = new Node();
            this.nodes.Add(node);
            node.Manager.StartToListen();
            return node;
        }

        /// <summary>
        /// xUnit disposes the test class instance after each test, so nodes never outlive the test
        /// that made them.
        /// </summary>
        public void Dispose()
        {
            foreach (var node in this.nodes)
                node.Dispose();
        }

        [Fact]
        public void AcceptsPeerAndExchangesEntrypointAndFeedback()
        {
            var a = this.Listening();
            var b = this.Listening();
            b.ConnectTo(a);

            // The accepting side holds exactly one session, marked passive, and the peer ids match
            // in both directions.
            var session = a.Manager.GetSessions().Single();
            Assert.True(session.Passive);
            Assert.Equal(b.Manager.PeerId, session.PeerId);
            Assert.Equal(Utility.ProgramVersion, session.ProgramVersion);
            Assert.Equal(a.Manager.PeerId, b.Manager.GetSessions().Single().PeerId);
            // The entrypoint and feedback counters reach 1 only after the background exchange, so
            // they are polled rather than asserted at once.
            Node.Wait(() => a.Status()["p2p:recv:entrypoint"] == "1" && a.Status()["p2p:recv:feedback"] == "1"
                && b.Status()["p2p:recv:entrypoint"] == "1" && b.Status()["p2p:recv:feedback"] == "1");
        }

        [Fact]
        public void UnparsableFeedbackIsIgnored()
        {
            var a = this.Listening();
            var b = this.Listening();
            b.ConnectTo(a);
            ((PeerSession)b.Manager.GetSessions().Single()).SendAsync("FEEDBACK", "not an endpoint");
            // The count reaches 2 here: one feedback from the handshake plus the unparsable one.
            Node.Wait(() => a.Status()["p2p:recv:feedback"] == "2");

            // The test relies on a third node still connecting after a received the bad feedback.
            var c = this.Listening();
            c.ConnectTo(a);
        }

        [Fact]
        public void RefusesOtherMajorProtocolVersion()
        {
            var a = this.Listening();
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, a.Port);
                var stream = client.GetStream();
                // The timeout makes ReadByte throw instead of blocking forever if the node never
                // answers.
                stream.ReadTimeout = 5000;
                // These two bytes are the client's protocol version, the same two bytes RawServer
                // reads on its side.
                stream.Write(new byte[] { 0x02, 0x00 });
                // The refusal is a zero byte followed by the error code, the same shape RawServer
                // sends for FULL_CONNECTED below.
                Assert.Equal(0x00, stream.ReadByte());
                Assert.Equal((int)ErrorCode.UNSUPPED_PROTOCOL_VERSION, stream.ReadByte());
            }
            Assert.Empty(a.Manager.GetSessions());
        }

        /// <summary>
        /// A server that reads each client's protocol version and answers the given bytes.
        /// </summary>
        static int RawServer(byte[] answer)
        {
            // Port 0 lets the system pick a free port, which is returned once the listener is
            // started.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The background thread accepts clients forever and does not keep the test process
            // alive.
            new Thread(() =>
            {
                while (true)
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        // The two version bytes are read and discarded before the fixed answer is
                        // written.
                        stream.ReadByte();
                        stream.ReadByte();
                        // Leaving the using block closes the client, so an empty answer simply
                        // hangs up after the version.
                        stream.Write(answer);
                    }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void ConnectPeerHandlesNewProtocolAndFullServer()
        {
            var b = new Node();
            this.nodes.Add(b);

            // The answer 0x02 0x01 is expected to be logged once as "newprotocol 2.1".
            b.Manager.ConnectPeer(RawServer(new byte[] { 0x02, 0x01 }));
            Assert.Equal(1, b.Count("newprotocol 2.1"));

            // Endpoints listed between FULL and GOODLUCK should be cached, including the first one
            // with extra text after '%'. The endpoint after GOODLUCK should not.
            var full = Encoding.UTF8.GetBytes("FULL\r\n127.0.0.1:40001%2026/12/01 10:00:00\r\n127.0.0.1:40002\r\nGOODLUCK\r\n127.0.0.1:40003\r\n");
            b.Manager.ConnectPeer(RawServer(new byte[] { 0x00, (byte)ErrorCode.FULL_CONNECTED }.Concat(full).ToArray()));
            Assert.True(b.Caches(40001) && b.Caches(40002));
            Assert.False(b.Caches(40003));
            // A server that reports it is full leaves no session behind.
            Assert.Empty(b.Manager.GetSessions());
        }

        [Fact]
        public void NodeThatClosesDuringHandshakeIsMarkedFailed()
        {
            var b = new Node();
            this.nodes.Add(b);
            var port = RawServer(new byte[0]);
            // Registering the endpoint and then starting collaboration makes the manager dial it.
            // The empty answer then marks it failed in the cache.
            b.Manager.RegisterNode(new IPEndPoint(IPAddress.Loopback, port), DateTime.UtcNow);
            b.Manager.StartToCollaborate();
            Node.Wait(() => b.Caches(port, onlyFailed: true));
        }

        [Fact]
        public void BroadcastReachesOtherSessionsButTheSender()
        {
            var a = this.Listening();
            var b = this.Listening();
            var c = this.Listening();
            b.ConnectTo(a);
            // Captured before c connects, while Single() still holds.
            var fromB = a.Manager.GetSessions().Single();
            c.ConnectTo(a);

            var time = new DateTime(2026, 12, 1, 10, 0, 0, 123, DateTimeKind.Utc);
            // Passing b's session as the sender excludes b, so only c receives this comment.
            a.Manager.Broadcast(fromB, Article, new Comment(7, time, new[] { "first <br> line", "second & line" }, new[] { "d1", "d2" }, CommentType.None));
            Node.Wait(() => c.Comments.Count == 1);
            c.Comments.TryPeek(out var comment);
            Assert.Equal(7, comment.Number);
            Assert.Equal(time, comment.Time);
            Assert.Equal(new[] { "first <br> line", "second & line" }, comment.Body);
            Assert.Equal(new[] { "d1", "d2" }, comment.Data);
            // The comment arrives as Relayed, and the body text with markup characters comes
            // through unchanged.
            Assert.Equal(CommentType.Relayed, comment.Type);

            // The next broadcast goes to b too, and is the first b gets.
            a.Manager.Broadcast(null, Article, new Comment(8, time, new[] { "x" }, new[] { "y" }, CommentType.None));
            Node.Wait(() => b.Comments.Count == 1 && c.Comments.Count == 2);
            b.Comments.TryPeek(out comment);
            Assert.Equal(8, comment.Number);
            Assert.Empty(a.Comments);
        }

        [Fact]
        public void SubscribedArticleIsCrawledWithRetrieve()
        {
            var a = this.Listening();
            var b = this.Listening();
            b.ConnectTo(a);
            b.Manager.Subscribe(new[] { Article });
            Node.Wait(() => b.Directives.Contains("RETRIEVE " + Article), 40);
        }

        [Fact]
        public void WhoIsAnsweredAndUntakenDirectivesCountAsOther()
        {
            var a = this.Listening();
            var b = this.Listening();
            b.ConnectTo(a);
            // With directives not taken, a counts incoming directives as "other".
            a.TakeDirectives = false;

            // Waiting for BOOST at b makes sure the session is up before WHO is sent.
            Node.Wait(() => b.Directives.Contains("BOOST 60.00"));
            ((PeerSession)a.Manager.GetSessions().Single()).SendAsync("WHO");
            Node.Wait(() => a.Directives.Any(d => d.StartsWith("IAM ")));
            Assert.Equal("1", b.Status()["p2p:recv:who"]);
            Node.Wait(() => a.Status()["p2p:recv:other"] == "1");
            // b took the WHO itself, so its "other" counter stays at zero while a counts the IAM
            // reply.
            Assert.Equal("0", b.Status()["p2p:recv:other"]);
        }

        [Fact]
        public void ShutdownSendsByeAndClosesSessions()
        {
            var a = this.Listening();
            var b = this.Listening();
            b.ConnectTo(a);

            b.Manager.Shutdown();
            // Shutdown closes b's own session and logs one disconnect. a then sees the BYE, logs
            // shutdown and drops its session.
            Node.Wait(() => b.Manager.GetSessions().Length == 0 && b.Count("disconnected") == 1);
            Node.Wait(() => a.Count("shutdown") == 1 && a.Count("disconnected") == 1 && a.Manager.GetSessions().Length == 0);
            Assert.Equal("1", a.Status()["p2p:recv:bye"]);
        }

        [Fact]
        public void StatusShowsCountersAndConnectedNodes()
        {
            var a = this.Listening();
            var b = this.Listening();
            b.ConnectTo(a);

            var status = a.Status();
            Assert.Equal("1", status["p2p:acpt"]);
            Assert.EndsWith("1.10/2.18.0.0 (P)", status["p2p:node#1"]);
            // One of the p2p:ep# entries carries a's own listening endpoint.
            Assert.Contains("127.0.0.1:" + a.Port, status.Where(e => e.Key.StartsWith("p2p:ep#")).Select(e => e.Value));
            Assert.EndsWith("(A)", b.Status()["p2p:node#1"]);
            Assert.False(status.ContainsKey("p2p:node#2"));
        }

        [Fact]
        public void PacketFiltersSeeBothDirections()
        {
            var a = this.Listening();
            var b = this.Listening();
            var seen = new ConcurrentQueue<string>();
            // The incoming handler records only the command, while the outgoing one also records
            // the argument lines.
            a.Manager.OnPacketIncoming += (session, tid, command, lines) => seen.Enqueue("in " + command);
            a.Manager.OnPacketOutgoing += (session, tid, command, lines) => seen.Enqueue("out " + command + " " + string.Join(" ", lines));
            b.ConnectTo(a);

            Node.Wait(() => seen.Contains("in ENTRYPOINT") && seen.Contains("in FEEDBACK") && seen.Contains("out BOOST 60.00"));
            // The FEEDBACK a sends carries the port of b's connection as a sees it.
            Assert.Contains("out FEEDBACK 127.0.0.1:" + ((IPEndPoint)a.Manager.GetSessions().Single().RemoteEndPoint).Port, seen);
        }

        [Fact]
        public void DisposeClosesListenerAndSessions()
        {
            var a = this.Listening();
            var b = this.Listening();
            a.Manager.StartToCollaborate();
            b.ConnectTo(a);

            a.Manager.Dispose();
            // Asserted without waiting, so the local disconnect is logged before Dispose returns.
            Assert.Equal(1, a.Count("disconnected"));
            Node.Wait(() => b.Count("disconnected") == 1 && b.Manager.GetSessions().Length == 0);
            // Binding the same port again succeeds only if Dispose released a's listener;
            // otherwise Start throws a SocketException.
            var listener = new TcpListener(IPAddress.Any, a.Port);
            listener.Start();
            listener.Stop();
        }
    }
}
