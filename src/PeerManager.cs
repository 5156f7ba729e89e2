/*
 * Coordinates peer-to-peer sessions for one board. A listener, which exists only when a port is
 * given, accepts incoming connections, and a maintainer makes outgoing ones. Both pass finished
 * handshakes to EstablishSessionWith, which records the session, sends ENTRYPOINT and FEEDBACK and
 * raises the session events. Respond dispatches incoming commands to relaying, node registration,
 * entrypoint bookkeeping and subscription updates, and hands unknown names to OnReceiveDirective.
 * Broadcast formats each outgoing comment to suit each session's protocol version. The session and
 * entrypoint lists are shared between threads and read through snapshots, and Shutdown sets a flag
 * that blocks new sessions.
 */
namespace Ixrodor.Providers.P2P
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Threading;

    public class PeerManager : DisposableImpl
    {
        static readonly Version VersionToBeSigned = new Version(2, 12, 3389, 33601);

        /// <summary>
        /// Separator used to split the body and data fields of BROADCAST messages received from
        /// peers.
        /// </summary>
        static readonly string[] SEPARATER_NEW = new string[] { Environment.NewLine };

        // SEPARATER_NEWを優先
        static readonly string[] SEPARATER_OLD = new string[] { Environment.NewLine, "<ixrodor:br/>" };

        public delegate void HandshakeCompleteHandler(IPEndPoint remote, Version prot, Version prog);
        public delegate void HandshakeErrorHandler(IPEndPoint remote, HandshakePhase phase, string message);
        public delegate void NetworkErrorHandler(string category);
        public delegate void ProtocolErrorHandler(Version protocolVersion);
        public delegate void ReceiveHandler(object source, ArticleKey articleKey, Comment comment);
        public delegate void ServerErrorHandler(Uri url, Exception ex);

        /// <summary>
        /// Identity of the local peer, replaced by the value passed to the constructor.
        /// </summary>
        public readonly Guid PeerId = Guid.Empty;

        public readonly Service Service;
        public readonly BoardKey BoardKey;

        // 全接続を管理するリスト。と、エントリーポイント。
        readonly List<PeerSession> sessionlist = new List<PeerSession>();
        /// <summary>
        /// This node's own reachable endpoints as reported back by peers through FEEDBACK;
        /// RegisterEntrypoint adds each endpoint at most once.
        /// </summary>
        readonly List<IPEndPoint> entrypointlist = new List<IPEndPoint>();

        // 待ち受け側と、
        // 積極的に繋ぎにいくモジュール
        readonly PeerListener listener;
        /// <summary>
        /// The listener and conductor are both null when the constructor gets a port of zero or
        /// less.
        /// </summary>
        readonly PeerConductor conductor;

        // ネットワークを管理するスレッド
        readonly PeerMaintainer maintainer;

        // running / shutdown
        volatile bool shutdown;

        /// <summary>
        /// Receive counters for each command, raised with Interlocked in Respond and copied out by
        /// ReportStatus.
        /// </summary>
        int perf_recv_who;
        int perf_recv_bye;
        int perf_recv_broadcast;
        int perf_recv_advertise;
        int perf_recv_introduce;
        int perf_recv_entrypoint;
        int perf_recv_feedback;
        int perf_recv_other;

        /// <summary>
        /// PeerManager のコンストラクタです。
        /// </summary>
        /// <param name="peerId">ローカルピアの識別子</param>
        /// <param name="service">板情報</param>
        /// <param name="boardKey">板情報</param>
        /// <param name="port">待ち受けポート番号（0を指定すると待ち受けしないピアになる）</param>
        public PeerManager(Guid peerId, Service service, BoardKey boardKey, int port)
        {
            this.PeerId = peerId;
            this.Service = service;
            this.BoardKey = boardKey;
            // The maintainer is always created, so a peer that does not listen can still connect
            // out.
            this.maintainer = new PeerMaintainer(this);
            this.maintainer.OnEstablished += new ConnectionHandler(maintainer_OnEstablished);

            // With a port of zero or less the peer neither listens nor runs a conductor, and
            // StartToListen then throws.
            if (port > 0)
            {
                this.listener = new PeerListener(this, port);
                this.listener.OnEstablished += new ConnectionHandler(listener_OnEstablished);

                this.conductor = new PeerConductor(this);
            }
        }

        protected override void DisposeImpl()
        {
            Utility.DisposeIfNotNull(this.listener);
            Utility.DisposeIfNotNull(this.conductor);
            Utility.DisposeIfNotNull(this.maintainer);

            // A snapshot is iterated, so the list may change while each session is disposed.
            foreach (var s in this.sessionlist.ToArrayLocked())
            {
                s.Dispose();
            }
        }

        public string Category
        {
            get { return this.BoardKey.Name; }
        }

        public int ListeningPort
        {
            // -1 marks a peer that does not listen.
            get { return this.listener != null ? this.listener.ListeningPort : -1; }
        }

        public override string ToString()
        {
            return string.Format("pm[{0}]", this.listener);
        }

        /// <summary>
        /// Sets the flag first so EstablishSessionWith refuses new sessions, then asks each session
        /// to shut down. It polls every 100 ms until no listed session is left undisposed or three
        /// seconds have passed. It never disposes sessions itself.
        /// </summary>
        public void Shutdown()
        {
            this.shutdown = true;
            foreach (var s in this.sessionlist.ToArrayLocked())
                s.Shutdown();

            var begin = Chronos.UtcNow;
            while (true)
            {
                var exists = false;
                foreach (var s in this.sessionlist.ToArrayLocked())
                    if (!s.Disposed)
                        exists = true;
                if (!exists) break;

                Chronos.Sleep(TimeSpan.FromMilliseconds(100));

                // The wait is limited to about three seconds; sessions still open after that are
                // left as they are.
                if ((Chronos.UtcNow - begin).TotalSeconds >= 3.0) break;

            }
        }

        public event ReceiveHandler OnReceiveComment;
        public event DirectiveHandler OnReceiveDirective;

        public event SessionHandler OnEstablishingSession;
        public event SessionHandler OnDidEstablishSession;
        public event SessionHandler OnDisconnectedSession;
        public event SessionHandler OnShutdownSession;

        public event PacketFilter OnPacketIncoming;
        public event PacketFilter OnPacketOutgoing;

        public event ServerErrorHandler OnServerError;
        public event NetworkErrorHandler OnPeerNotFound;
        public event ProtocolErrorHandler OnDetectNewProtocol;
        public event HandshakeErrorHandler OnHandshakeFailed;
        public event HandshakeCompleteHandler OnHandshakeCompleted;

        /// <summary>
        /// Each Fire method raises its event only when a handler is attached.
        /// </summary>
        internal void FireServerError(Uri url, Exception ex)
        {
            if (this.OnServerError != null)
                this.OnServerError(url, ex);
        }

        internal void FirePeerNotFound(string category)
        {
            if (this.OnPeerNotFound != null)
                this.OnPeerNotFound(category);
        }

        internal void FireDetectNewProtocol(Version protocol)
        {
            if (this.OnDetectNewProtocol != null)
                this.OnDetectNewProtocol(protocol);
        }

        internal void FireHandshakeFailed(IPEndPoint remote, HandshakePhase phase, string message)
        {
            if (this.OnHandshakeFailed != null)
                this.OnHandshakeFailed(remote, phase, message);
        }

        internal void FireHandshakeCompleted(IPEndPoint remote, Version prot, Version prog)
        {
            if (this.OnHandshakeCompleted != null)
                this.OnHandshakeCompleted(remote, prot, prog);
        }

        internal void FireReceiveMessage(
            PeerSession session, 
            ArticleKey akey,
            Comment comment)
        {
            if (this.OnReceiveComment != null)
                this.OnReceiveComment(session, akey, comment);
        }

        internal void RegisterEntrypoint(IPEndPoint entrypoint)
        {
            lock (this.entrypointlist)
            {
                // A null endpoint or one already in the list is ignored, and the check and the add
                // happen under one lock.
                if (entrypoint != null && !this.entrypointlist.Contains(entrypoint))
                    this.entrypointlist.Add(entrypoint);
            }
        }

        internal IPEndPoint[] GetEntryPoints(IPAddress address)
        {
            // Only entrypoints that NetUtility.AreConnectable accepts for the given address are
            // returned, so a peer is offered addresses suited to its own.
            return
                this.entrypointlist.ToArrayLocked()
                .Where(e => NetUtility.AreConnectable(address, e.Address))
                .ToArray();
        }

        internal void UnregisterPeerSession(PeerSession session)
        {
            // The event is raised before removal, so handlers still see the session in the list.
            if (this.OnDisconnectedSession != null)
                this.OnDisconnectedSession(session);

            this.sessionlist.RemoveLocked(session);
        }

        NodeInfo[] GetNodeInfoToAdvertise(IPAddress address)
        {
            // This node's own entrypoints are stamped with the current time, and the maintainer's
            // cached nodes follow them.
            return
                this.GetEntryPoints(address)
                .Select(e => new NodeInfo(e))
                .Concat(this.maintainer.GetCachedNodeInfo())
                .ToArray();
        }

        public void StartToListen()
        {
            if (this.listener == null)
                throw new InvalidOperationException("not listening");

            // The listener is started before the conductor.
            this.listener.Start();
            this.conductor.Start();
        }

        public void StartToCollaborate()
        {
            this.maintainer.StartToCollaborate();
        }

        public void RegisterNode(IPEndPoint ep, DateTime time)
        {
            this.maintainer.RegisterNode(new NodeInfo(ep, time));
        }


        void maintainer_OnEstablished(System.Net.Sockets.TcpClient connection, Version protocol, Version program, Guid peerId)
        {
            try
            {
                // Outgoing connections run in client mode, and failures are only logged.
                this.EstablishSessionWith(connection, protocol, program, peerId, false);
            }
            catch (Exception ex)
            {
                Console.WriteLine("maintainer_OnEstablished failed: {0}", ex.Message);
            }
        }

        void listener_OnEstablished(System.Net.Sockets.TcpClient connection, Version protocol, Version program, Guid peerId)
        {
            // The remote endpoint is read before the attempt so it can still be logged if
            // establishing fails.
            var ep = connection.Client.RemoteEndPoint;
            try
            {
                var session = this.EstablishSessionWith(connection, protocol, program, peerId, true);

                // Only incoming sessions get the BOOST notice.
                this.BroadcastBoostingMessage(session);
            }
            catch (Exception ex)
            {
                Console.WriteLine("listener_OnEstablished error: {0} ({1} / {2})", ep, protocol, program);
                Console.WriteLine("PeerId: {0}", peerId);
                Console.WriteLine(ex);
            }
        }

        void BroadcastBoostingMessage(ISession updatedsession)
        {
            // Peers below VersionToBoost get nothing. Peers below VersionToCrawl get BOOST 12.00,
            // and newer ones get 60.00.
            if (updatedsession.ProtocolVersion < Protocol.VersionToBoost)
                return;

            var session = (PeerSession)updatedsession;
            if (session.ProtocolVersion < Protocol.VersionToCrawl)
                session.SendNotify("BOOST", "12.00");
            else
                session.SendNotify("BOOST", "60.00");
        }

        PeerSession EstablishSessionWith(System.Net.Sockets.TcpClient client, Version protocol, Version program, Guid peerId, bool servermode)
        {
            var session = new PeerSession(this, client, protocol, program, peerId, servermode);
            try
            {
                // Because the flag is checked under the list lock, no session is added once
                // shutdown has begun.
                lock (this.sessionlist)
                {
                    if (this.shutdown)
                        throw new InvalidOperationException("PeerManager is going to shutdown");

                    this.sessionlist.Add(session);
                }

                // The handler sees the session before Start runs and before any notice has been
                // sent.
                if (this.OnEstablishingSession != null)
                    this.OnEstablishingSession(session);

                session.Start();

                // Only entrypoints the remote can connect to are sent. FEEDBACK then tells the
                // remote the address this side sees it at, which a passive remote stores as its
                // own entrypoint.
                session.SendNotifySync("ENTRYPOINT", this
                    .GetEntryPoints(session.RemoteEndPoint.Address)
                    .Select(e => NetUtility.Serialize(e))
                    .ToArray());

                session.SendNotifySync("FEEDBACK", NetUtility.Serialize((IPEndPoint)client.Client.RemoteEndPoint));

                if (this.OnDidEstablishSession != null)
                    this.OnDidEstablishSession(session);

                return session;
            }
            catch
            {
                // Any failure, including the shutdown refusal or a throwing handler, disposes the
                // new session and rethrows to the caller.
                session.Dispose();
                throw;
            }
        }

        internal void AdvertiseNodeInfo(PeerSession peer)
        {
            // アドバタイズは接続情報(ローカルレンジ)そのままでよい。
            var infoarray = this
                .GetNodeInfoToAdvertise(peer.RemoteEndPoint.Address)
                .Where(e => NetUtility.AreConnectable(e.EndPoint.Address, peer.RemoteEndPoint.Address))
                .Select(e => e.Serialize(peer))
                .Distinct()
                .ToArray();

            // Nothing is sent when no candidate remains.
            if (infoarray.Length == 0) return;

            peer.SendNotify("ADVERTISE", infoarray);
        }

        internal void RelayMessage(
            PeerSession sender,
            ArticleKey akey,
            int number,
            DateTime time,
            string[] body,
            string[] data)
        {
            // Relayed comments must carry UTC times.
            if (time.Kind != DateTimeKind.Utc)
                throw new ArgumentException("time.Kind is not UTC", "time");

            // The Service classifies the comment and the Relayed flag is added, so receivers can
            // tell it came from a peer.
            var type = this.Service.CheckCommentType(number, body, data);
            type |= CommentType.Relayed;

            var comment = new Comment(number, time, body, data, type);
            this.FireReceiveMessage(sender, akey, comment);
        }

        //
        // モジュール群が使用するもの
        //

        internal void ForEachSession(Func<PeerSession, bool> predicator)
        {
            // Iterates a snapshot, and stops as soon as the predicate returns false. A session
            // whose predicate throws is removed, disposed with errors ignored, and logged, and the
            // loop then moves on to the next session.
            var array = this.sessionlist.ToArrayLocked();

            foreach (var s in array)
            {
                try
                {
                    if (!predicator(s)) break;
                }
                catch (Exception ex)
                {
                    this.sessionlist.RemoveLocked(s);
                    try
                    {
                        s.Dispose();
                    }
                    catch { }

                    Console.Error.WriteLine("Failed to broadcast: {0}", s);
                    Console.Error.WriteLine(ex.ToString());
                }
            }
        }

        /// <summary>
        /// すべての接続先に対して、新着ブロードキャストメッセージを送信する。
        /// ただし、引数の sender は除外する。
        /// </summary>
        /// <param name="sender">freenetから受信してflogに格納された旨を通知してきた喋り手。</param>
        public void Broadcast(object sender, ArticleKey articleKey, Comment comment)
        {
            // Only UTC times are accepted, since every outgoing format writes the time as UTC.
            if (comment.Time.Kind != DateTimeKind.Utc)
                throw new ArgumentException("comment.Time.Kind is not UTC", "comment");

            CommentContents cc = null;
            foreach(var s in this.sessionlist.ToArrayLocked())
            {
                // The peer that supplied the comment does not get it back.
                if (s == sender)
                    continue;
                
                var path = ConvertFromLocationId(s, articleKey);

                string body;
                // Sessions below VersionToEncodeContents get the body lines joined with the
                // ixrodor br tag, and newer ones get them joined with newlines.
                if (s.ProtocolVersion < Protocol.VersionToEncodeContents)
                    body = string.Join("<ixrodor:br/>", comment.Body);
                else
                    body = string.Join(Environment.NewLine, comment.Body);

                // Sessions at or above VersionToSendRawData get the raw number, the time with
                // milliseconds in the invariant format that Respond parses, the body and the data
                // lines.
                if (s.ProtocolVersion >= Protocol.VersionToSendRawData)
                {
                    s.SendNotify("BROADCAST", new string[]{
                        path,
                        comment.Number.ToString(),
                        comment.Time.ToString("yyyy/MM/dd HH:mm:ss.FFF", CultureInfo.InvariantCulture),
                        body,
                        string.Join(Environment.NewLine, comment.Data),
                    });
                }
                else if (s.ProtocolVersion == Protocol.VersionToSendRawDataOld)
                {
                    s.SendNotify("BROADCAST", new string[]{
                        path,
                        comment.Number.ToString(),
                        body,
                        string.Join(Environment.NewLine, comment.Data),
                    });
                }
                else
                {
                    // Contents are extracted at most once per broadcast and reused for every older
                    // session.
                    if (cc == null)
                        cc = this.Service.ExtractCommentContents(comment);

                    // When the extracted contents have no time, nothing is sent to that older
                    // session.
                    if (cc.Time != null)
                    {
                        // Sessions at or above VersionToSendFullFields also get author, trip, mail
                        // and hash.
                        if (s.ProtocolVersion >= Protocol.VersionToSendFullFields)
                        {
                            s.SendNotify("BROADCAST", new string[]{
                                path,
                                cc.Number.ToString(),
                                Utility.Serialize(cc.Time.Value.ToUniversalTime()),
                                body,
        
                                cc.Author,
                                cc.Trip,
                                cc.Mail,
                                cc.Hash,
                            });
                        }
                        else
                        {
                            s.SendNotify("BROADCAST", new string[]{
                                path,
                                cc.Number.ToString(),
                                Utility.Serialize(cc.Time.Value.ToUniversalTime()),
                                body,
                            });
                        }
                    }
                }
            }
        }

        public void Subscribe(ArticleKey[] subscriptions)
        {
            // Keys are sent as their string form, and every session is visited because the lambda
            // returns true.
            var list = subscriptions.Select(item => item.ToString()).ToArray();

            this.ForEachSession(session =>
            {
                if (!session.Passive) // serverからは送信不要(キャッシュ済のはず)
                    session.SendNotify("SUBSCRIBE", list);
                return true;
            });
        }

        internal void Respond(PeerSession session, Transaction tr)
        {
            // Command names match regardless of case.
            switch (tr.Command.ToUpper())
            {
                case "WHO":
                    {
                        Interlocked.Increment(ref perf_recv_who);
                        // WHO is answered with IAM and the entry assembly's full name.
                        session.SendNotify("IAM", System.Reflection.Assembly.GetEntryAssembly().FullName);
                        break;
                    }

                case "BYE":
                    {
                        Interlocked.Increment(ref perf_recv_bye);
                        Console.WriteLine("shutdown peer: {0}", session.RemoteEndPoint);
                        // BYE raises OnShutdownSession and then disposes the session.
                        if (this.OnShutdownSession != null)
                            this.OnShutdownSession(session);
                        session.Dispose();
                        break;
                    }

                case "BROADCAST":
                    {
                        Interlocked.Increment(ref perf_recv_broadcast);

                        // Fields are the location, number, time, body and data. int.Parse throws
                        // if the number field is malformed.
                        var articleKey = ConvertToArticleKey(session, tr.RequestData[0]);

                        var number = int.Parse(tr.RequestData[1]);
                        // Only sessions at or above VersionToStrictCache are relayed. Older ones
                        // are counted, but their comment is dropped.
                        if (session.ProtocolVersion >= Protocol.VersionToStrictCache)
                        {
                            // The time must match Broadcast's format exactly and is tagged UTC
                            // without conversion.
                            var time = DateTime.ParseExact(tr.RequestData[2], "yyyy/MM/dd HH:mm:ss.FFF", CultureInfo.InvariantCulture);
                            time = DateTime.SpecifyKind(time, DateTimeKind.Utc);
                            var body = tr.RequestData[3].Split(SEPARATER_NEW, StringSplitOptions.None);
                            this.RelayMessage(session, articleKey, number, time, body, tr.RequestData[4].Split(SEPARATER_NEW, StringSplitOptions.None));
                        }

                        break;
                    }

                case "ADVERTISE":
                    {
                        Interlocked.Increment(ref perf_recv_advertise);
                        // Each line becomes a NodeInfo read with the session's protocol version
                        // and is handed to the maintainer.
                        foreach (var line in tr.RequestData)
                            this.maintainer.RegisterNode(NodeInfo.Parse(line, session.ProtocolVersion));
                        break;
                    }

                case "INTRODUCE":
                    {
                        Interlocked.Increment(ref perf_recv_introduce);
                        // INTRODUCE is answered with this node's ADVERTISE list.
                        this.AdvertiseNodeInfo(session);
                        break;
                    }

                case "ENTRYPOINT":
                    Interlocked.Increment(ref perf_recv_entrypoint);
                    // Replaces the session's entrypoint list with the parsed endpoints, dropping
                    // any that GetEndPoint returns as null.
                    session.EntryPointList = tr.RequestData.Select(e => NetUtility.GetEndPoint(e, false)).Where(e => e != null).ToArray();
                    break;

                case "FEEDBACK":
                    Interlocked.Increment(ref perf_recv_feedback);
                    // Only when the session is passive is the reported address stored as this
                    // node's entrypoint.
                    if (session.Passive) // only for client
                        this.RegisterEntrypoint(NetUtility.GetEndPoint(tr.RequestData[0], false));
                    break;

                case "SUBSCRIBE":
                    // The peer's subscriptions are parsed and handed to the conductor for that
                    // session.
                    var urllist = tr.RequestData.Select(url => ArticleKey.Parse(url)).ToArray();
                    this.conductor.UpdateSubscriptions(session, urllist);
                    break;

                // CONFIGURE is accepted and ignored.
                case "CONFIGURE":
                    break;

                default:
                    // A directive handler gets the first chance; the command is counted and logged
                    // as unknown only if none returns true.
                    if (this.OnReceiveDirective != null && this.OnReceiveDirective(session, tr.Command, tr.RequestData))
                        break;

                    Interlocked.Increment(ref perf_recv_other);
                    Console.Error.WriteLine("Unknown command: {0}", tr.Command);
                    break;
            }
        }

        internal static string ConvertFromLocationId(PeerSession session, ArticleKey locationId)
        {
            // Newer peers use the key's string form. Older peers expect board/key.dat built from
            // the permanent URL path.
            if (session.ProtocolVersion >= Protocol.VersionToUseLocationId)
                return locationId.ToString();

            // For the path /a/b, Split yields "", "a" and "b", and the result is a/b.dat. Any
            // other segment count, or text before the first slash, throws FormatException.
            var paths = locationId.PermanentUrl.AbsolutePath.Split('/'); // e.g.) /liveuranus/1234567890.dat
            if (paths.Length != 3)
                throw new FormatException();
            if (paths[0].Length > 0)
                throw new FormatException();

            return string.Format("{0}/{1}.dat", paths[1], paths[2]);
        }

        internal static ArticleKey ConvertToArticleKey(PeerSession session, string receivedLocation)
        {
            if (session.ProtocolVersion >= Protocol.VersionToUseLocationId)
            {
                return ArticleKey.Parse(receivedLocation);
            }
            else
            {
                // .../e.g.) liveuranus/1234567890.dat
                if (receivedLocation.EndsWith(".dat"))
                    receivedLocation = receivedLocation.Substring(0, receivedLocation.Length - 4);

                return ArticleKey.Parse(string.Format("http://2ch.net/{0}", receivedLocation));
            }
        }

        public void ReportStatus(Dictionary<string, string> dict)
        {
            // Counters are read without Interlocked, so a report may lag behind increments in
            // progress.
            dict["p2p:recv:who"] = perf_recv_who.ToString();
            dict["p2p:recv:bye"] = perf_recv_bye.ToString();
            dict["p2p:recv:broadcast"] = perf_recv_broadcast.ToString();
            dict["p2p:recv:advertise"] = perf_recv_advertise.ToString();
            dict["p2p:recv:introduce"] = perf_recv_introduce.ToString();
            dict["p2p:recv:entrypoint"] = perf_recv_entrypoint.ToString();
            dict["p2p:recv:feedback"] = perf_recv_feedback.ToString();
            dict["p2p:recv:other"] = perf_recv_other.ToString();

            // Sessions are numbered from 1 in snapshot order, with P for a passive connection and
            // A otherwise.
            int id = 1;
            foreach (var session in this.sessionlist.ToArrayLocked())
                dict["p2p:node#" + id++] = string.Format(
                    "{0} {1}/{2} ({3})",
                    session.ToString(),
                    session.ProtocolVersion,
                    session.ProgramVersion,
                    session.PassiveConnection ? "P" : "A");

            // Entrypoints are numbered from 1 again under their own key prefix.
            id = 1;
            foreach (var ep in this.entrypointlist.ToArrayLocked())
                dict["p2p:ep#" + id++] = NetUtility.Serialize(ep);

            // The maintainer, and the listener when there is one, add their own entries to the
            // same dictionary.
            this.maintainer.ReportStatus(dict);
            if (this.listener != null)
                this.listener.ReportStatus(dict);
        }

        // 暫定的に追加
        internal PeerSession[] GetSessionList()
        {
            // Returns a copy, so callers may iterate it while sessions come and go.
            return this.sessionlist.ToArrayLocked();
        }

        internal void FirePacketIncoming(PeerSession session, int tid, string command, string[] lines)
        {
            if (this.OnPacketIncoming != null)
                this.OnPacketIncoming(session, tid, command, lines);
        }

        internal void FirePacketOutgoing(PeerSession session, int tid, string command, string[] lines)
        {
            if (this.OnPacketOutgoing != null)
                this.OnPacketOutgoing(session, tid, command, lines);
        }

        public ISession[] GetSessions()
        {
            // Exposes the same snapshot through the public session interface.
            return this.GetSessionList();
        }

        public void ConnectPeer(int port)
        {
            // Connects through the maintainer to a peer on the loopback address at the given port.
            this.maintainer.ConnectPeer(IPAddress.Loopback, port);
        }
    }
}
