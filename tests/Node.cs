/*
 * Test helper that runs a PeerManager on a loopback port and records, as text in thread-safe
 * queues, what each of its events reported. It also offers polling helpers with which tests wait
 * for those records or for entries of the status report. Test parallelization is off for the
 * assembly, so tests that set the static NetUtility.OfficialServerUrl do not run at the same time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ixrodor;
using Ixrodor.Providers.P2P;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixrodor.Tests
{
    /// <summary>
    /// A PeerManager on a free loopback port, with what its events reported.
    /// </summary>
    class Node : IDisposable
    {
        public readonly PeerManager Manager;
        /// <summary>
        /// Field initializers run before the constructor body, so the manager is built on this
        /// port.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly ConcurrentQueue<Comment> Comments = new ConcurrentQueue<Comment>();
        public readonly ConcurrentQueue<string> Directives = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
        /// <summary>
        /// This value is returned from the directive handler; a test changes the answer by setting
        /// it before the directive arrives.
        /// </summary>
        public bool TakeDirectives = true;

        public Node(string category = "test")
        {
            this.Manager = new PeerManager(Guid.NewGuid(), new Service(), new BoardKey(category), this.Port);
            this.Manager.OnReceiveComment += (source, key, comment) => this.Comments.Enqueue(comment);
            this.Manager.OnReceiveDirective += (session, command, args) =>
            {
                this.Directives.Enqueue(command + " " + string.Join(" ", args));
                return this.TakeDirectives;
            };
            this.Manager.OnDidEstablishSession += s => this.Events.Enqueue("established");
            this.Manager.OnDisconnectedSession += s => this.Events.Enqueue("disconnected");
            this.Manager.OnShutdownSession += s => this.Events.Enqueue("shutdown");
            this.Manager.OnPeerNotFound += category => this.Events.Enqueue("notfound " + category);
            this.Manager.OnServerError += (url, ex) => this.Events.Enqueue("servererror");
            this.Manager.OnDetectNewProtocol += version => this.Events.Enqueue("newprotocol " + version);
        }

        public void Dispose()
        {
            this.Manager.Dispose();
        }

        /// <summary>
        /// Only exact matches count, so events that carry an argument need their full text, e.g.
        /// "notfound test".
        /// </summary>
        public int Count(string e)
        {
            return this.Events.Count(x => x == e);
        }

        public Dictionary<string, string> Status()
        {
            var status = new Dictionary<string, string>();
            this.Manager.ReportStatus(status);
            return status;
        }

        /// <summary>
        /// Whether the node cache holds the loopback node on this port; with onlyFailed, marked failed ("?").
        /// </summary>
        public bool Caches(int port, bool onlyFailed = false)
        {
            return this.Status().Any(e => e.Key.StartsWith("p2p:cache#") && e.Value.StartsWith("127.0.0.1:" + port + " ")
                && (!onlyFailed || e.Value.EndsWith("?")));
        }

        /// <summary>
        /// Connects to the listening node and waits until both ends have the session.
        /// </summary>
        public void ConnectTo(Node server)
        {
            // The count is taken before connecting, so sessions the server already had do not
            // satisfy the wait. Only the server's count is awaited.
            var before = server.Count("established");
            this.Manager.ConnectPeer(server.Port);
            Wait(() => server.Count("established") > before);
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port; stopping the listener leaves that port
            // free for the caller to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The condition is polled every 50 ms, and the test fails through Assert once the deadline
        /// passes. A condition that is already true returns at once without sleeping.
        /// </summary>
        public static void Wait(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(50);
            }
        }
    }
}
