/*
 * Integration tests of how nodes use the official server. Each test instance starts a stub server
 * on a free port and points the static NetUtility.OfficialServerUrl at it. Afterwards it disposes
 * everything it created and resets the URL to null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using Ixrodor;
using Ixrodor.Stubs;
using Xunit;

namespace Ixrodor.Tests
{
    public class OfficialServerTests : IDisposable
    {
        readonly List<IDisposable> parts = new List<IDisposable>();
        /// <summary>
        /// A fresh category per instance ("c" followed by 32 hex digits) keeps nodes that other
        /// tests registered out of the introduce answers.
        /// </summary>
        readonly string category = "c" + Guid.NewGuid().ToString("N");

        public OfficialServerTests()
        {
            var port = Node.FreePort();
            this.parts.Add(new OfficialServer(port));
            NetUtility.OfficialServerUrl = "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            // Parts are disposed in the order they were added: the stub server first, then any
            // listener and nodes.
            foreach (var part in this.parts)
                part.Dispose();
            NetUtility.OfficialServerUrl = null;
        }

        Node Start(bool listen = true)
        {
            var node = new Node(this.category);
            this.parts.Add(node);
            if (listen)
                node.Manager.StartToListen();
            return node;
        }

        bool Registered(Node node)
        {
            var list = NetUtility.QueryOfficialServer("p2p.php", new[] { "command=introduce", "category=" + this.category });
            // The introduce answer reads "ip,port,date;...". The trailing comma keeps port 500
            // from matching an entry for port 5001.
            return list != null && list.Contains("127.0.0.1," + node.Port + ",");
        }

        [Fact]
        public void ListeningNodeIsPublishedAndFoundByCollaboratingNode()
        {
            var a = this.Start();
            Node.Wait(() => this.Registered(a));

            var b = this.Start();
            b.Manager.StartToCollaborate();
            // b is never connected by hand, so a session on a shows that b found a through the
            // server without reporting a server error.
            Node.Wait(() => a.Count("established") == 1);
            Assert.Equal(0, b.Count("servererror"));
        }

        [Fact]
        public void NodesLearnedFromPeersAreCachedAndConnected()
        {
            // This test runs with no server URL, so nodes learn of each other only through peers
            // and by hand.
            NetUtility.OfficialServerUrl = null;
            var a = this.Start();
            var b = this.Start();
            b.ConnectTo(a);

            // a's maintainer asks b to INTRODUCE, and b's ADVERTISE puts b in a's cache;
            // a's advertising thread puts a in b's.
            a.Manager.StartToCollaborate();
            Node.Wait(() => a.Caches(b.Port) && b.Caches(a.Port));

            var c = this.Start();
            // c is given only a's address; a second session on a shows that c connected from its
            // node cache.
            c.Manager.RegisterNode(new IPEndPoint(IPAddress.Loopback, a.Port), DateTime.UtcNow);
            c.Manager.StartToCollaborate();
            Node.Wait(() => a.Count("established") == 2);
        }

        [Fact]
        public void UnparsableAddressFromServerIsNotAskedForAgainAtOnce()
        {
            var port = Node.FreePort();
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            this.parts.Add(server);
            var requests = 0;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = server.GetContext();
                        Interlocked.Increment(ref requests);
                        // Every request, whatever its path, gets a body that is no address.
                        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("not an address"));
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException) { }   // closed at the end of the test
            }) { IsBackground = true }.Start();
            NetUtility.OfficialServerUrl = "http://127.0.0.1:" + port + "/";

            this.Start();
            Node.Wait(() => requests >= 1);
            // The node must not ask again within this second after its first request.
            Thread.Sleep(1000);
            Assert.Equal(1, requests);
        }

        [Fact]
        public void EmptyCategoryAndDownServerAreReported()
        {
            var a = this.Start(false);
            a.Manager.StartToCollaborate();
            // once from the empty answer of the server, once for having no session
            Node.Wait(() => a.Count("notfound " + this.category) == 2);
            Assert.Equal(0, a.Count("servererror"));

            // Nothing listens on this fresh free port, so b's query fails and it reports one
            // server error. a's empty answer from the stub counted as no error.
            NetUtility.OfficialServerUrl = "http://127.0.0.1:" + Node.FreePort() + "/";
            var b = this.Start(false);
            b.Manager.StartToCollaborate();
            Node.Wait(() => b.Count("servererror") == 1);
        }
    }
}
