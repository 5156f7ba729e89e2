/*
 * Keeps this node connected to enough peers and keeps those peers informed. A NodeInfo cache is
 * fed by RegisterNode, by peers that refuse with a node list, and by the central server's
 * introduce list. DoMaintain wakes every minute, or sooner when a node is cached. While fewer than
 * MAX_ACTIVE_CONNECTION outgoing sessions exist, it dials cached nodes in turn until one handshake
 * succeeds. ConnectPeer runs the client half of the handshake that PeerListener.DoListen serves
 * and hands the socket to OnEstablished, while DoAdvertise pushes node info to every session every
 * three minutes; StartToCollaborate starts both threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixrodor.Providers.P2P
{
    internal class PeerMaintainer : DisposableImpl
    {
        public const int MAX_ACTIVE_CONNECTION = 4;
        public const int MAX_PASSIVE_CONNECTION = 6;

        private readonly PeerManager manager;
        private readonly Thread maintaining;
        private readonly Thread advertising;
        /// <summary>
        /// Receives outgoing sockets whose handshake succeeded; without a handler they are closed,
        /// though ConnectPeer still reports success.
        /// </summary>
        public event ConnectionHandler OnEstablished;
        private readonly CacheList<NodeInfo> nodecache = new CacheList<NodeInfo>(1024, "PeerMaintainer:nodecache");
        /// <summary>
        /// Auto-reset, so one Set cuts a single maintenance wait short and then rearms;
        /// RegisterNode uses it to trigger an early round.
        /// </summary>
        private readonly EventWaitHandle signalMaintain = Chronos.CreateAutoResetEvent(false);
        private readonly EventWaitHandle signalAdvertise = Chronos.CreateAutoResetEvent(false);

        public PeerMaintainer(PeerManager manager)
        {
            this.manager = manager;
            this.maintaining = Chronos.CreateThread(this.DoMaintain);
            this.advertising = Chronos.CreateThread(this.DoAdvertise);
        }

        protected override void DisposeImpl()
        {
            // The advertising thread is woken and joined before its event is closed, so its
            // pending wait is not left on a closed handle. The maintenance thread is only woken
            // here; it closes signalMaintain itself in DoMaintain's finally block.
            this.signalAdvertise.Set();
            Utility.JoinSafely (this.advertising);
            this.signalAdvertise.Close();
            this.signalMaintain.Set();
            this.nodecache.Dispose();
        }

        /// <summary>
        /// 巡回スレッドを開始します。
        /// </summary>
        public void StartToCollaborate()
        {
            this.maintaining.Start();
            this.advertising.Start();
        }

        /// <summary>
        /// ノードの情報を登録します。
        /// </summary>
        /// <param name="node"></param>
        public void RegisterNode(NodeInfo node)
        {
            // The maintenance thread is woken only when Add returns true.
            if (this.nodecache.Add(node, node.UpdatedTime))
                this.signalMaintain.Set();
        }

        private void DoMaintain()
        {
            Thread.CurrentThread.Name = "P2P:MAIN";
            Thread.CurrentThread.IsBackground = true;
            try
            {
                // The global address is looked up once for the life of the thread. When it is
                // null, DoMaintainInternal skips the server import; otherwise it is used to spot
                // this node in the server's list.
                IPAddress myaddr = NetUtility.GetGlobalAddress();

                // 1分ごとの巡回を行ないます。
                while (!this.Disposed)
                {
                    TimeSpan interval = TimeSpan.FromMinutes (1);
                    try
                    {
                        var sessions = this.manager.GetSessionList();   // これがPeerSessionの回収を兼ねる。
                        // Only outgoing (non-passive) sessions count toward MAX_ACTIVE_CONNECTION.
                        // Example: with 4 outgoing sessions nothing is dialed, and the next round
                        // waits 5 minutes instead of 1.
                        int active = 0;
                        foreach (PeerSession session in sessions)
                            if (!session.PassiveConnection) active++;
                        // 多すぎる時は何もしない
                        if (active < MAX_ACTIVE_CONNECTION)
                        {
                            this.DoMaintainInternal(myaddr);
                            // 新規接続通知
                            sessions = this.manager.GetSessionList();
                            if (sessions.Length > 0)
                            {
                                foreach (PeerSession session in sessions)
                                {
                                    try
                                    {
                                        session.SendNotify("INTRODUCE");
                                    }
                                    catch {}
                                }
                            }
                            else this.manager.FirePeerNotFound (this.manager.Category);
                        }
                        else
                        {
                            interval = TimeSpan.FromMinutes (5);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing round is only logged, so it does not end the maintenance
                        // thread.
                        Console.WriteLine (ex.ToString());
                    }
                    // Waits for the chosen interval or until RegisterNode signals a new node,
                    // whichever comes first.
                    this.signalMaintain.WaitOne (interval, true);
                }
            }
            finally
            {
                this.signalMaintain.Close();
            }
        }

        /// <summary>
        /// Tries cached nodes in cache order, skipping any marked Failed. When none remain, it
        /// imports the central server's list (only if the global address is known) and rereads the
        /// whole cache, returning if the cache is still empty.
        /// </summary>
        private void DoMaintainInternal (IPAddress myaddress)
        {
            // ノードが存在しない時はそれを補う。
            // * 起動時は空
            // * 通信できないのでもう使い物にならない時
            NodeInfo[] nodes = this.nodecache.ToArray().Where (node => !node.Failed).ToArray();
            if (nodes.Length == 0) {
                // 現時点で収穫ゼロ
                if (myaddress != null)
                    this.ImportEntryPointList (myaddress);
                // Rereading the full cache also returns failed nodes, but the loop below still
                // skips any node with Failed set.
                nodes = this.nodecache.ToArray();
                if (nodes.Length == 0)
                    return;
            }

            // nodes を順番通りに試す。
            var entrypoints = new System.Collections.Generic.List<IPEndPoint>(this.manager.GetEntryPoints (null));
            foreach (var session in this.manager.GetSessionList())
            {
                entrypoints.AddRange (session.EntryPointList);
                entrypoints.Add (session.RemoteEndPoint);
            }
            foreach (NodeInfo node in nodes)
            {
                // Checked between attempts because each attempt can block on the network.
                if (this.Disposed) return;
                if (!entrypoints.Contains (node.EndPoint) && !node.Failed)
                {
                    entrypoints.Add (node.EndPoint);
                    // Stops at the first successful handshake, so one round adds at most one
                    // outgoing session.
                    if (this.ConnectPeer (node)) break;
                }
            }
        }

        /// <summary>
        /// Client half of the handshake: it writes its version bytes first and then reads the
        /// listener's answer. Returns true only when the major versions match and the exchange
        /// completes. An error reply returns false without marking the node. Connect errors, early
        /// end of stream and a different nonzero major set node.Failed, so later rounds skip the
        /// node.
        /// </summary>
        private bool ConnectPeer (NodeInfo node)
        {
            TcpClient outgoing = new TcpClient();
            // Three-second timeouts bound each blocking read and write of the handshake.
            outgoing.SendTimeout = 3000;
            outgoing.ReceiveTimeout = 3000;
            try
            {
                Console.WriteLine ("connecting to {0}", node);
                outgoing.Connect (node.EndPoint);
                // A disposal during the connect becomes an exception, so the catch blocks below
                // close the new socket.
                if (this.Disposed) throw new ObjectDisposedException ("PeerMaintainer");
                NetworkStream stream = outgoing.GetStream();
                try {
                    stream.WriteByte (Protocol.VERSION_MAJOR);
                    stream.WriteByte (Protocol.VERSION_MINOR);
                    stream.Flush();
                    int verMajor = stream.ReadByte();
                    int verMinor = stream.ReadByte();
                    if (verMajor == -1 || verMinor == -1)
                    {
                        this.manager.FireHandshakeFailed (node.EndPoint, HandshakePhase.ExchangeProtocolVersion, null);
                        throw new IOException ("Target computer shut the connection down immediately after established.");
                    }
                    Version protVer = new Version (verMajor, verMinor);
                    // A zero major byte is the listener's error marker, with the error code in the
                    // minor byte.
                    if (verMajor == 0)
                    {
                        ErrorCode error = (ErrorCode)verMinor;
                        if (error == ErrorCode.FULL_CONNECTED)
                        {
                            // A full peer sends text lines. The first is skipped, and each line
                            // after it up to GOODLUCK or end of stream is parsed as a node and
                            // cached through RegisterNode, which can also wake the maintenance
                            // loop for another try.
                            NetworkReader reader = new NetworkReader (stream);
                            string l;
                            reader.ReadLine();
                            while ((l = reader.ReadLine()) != null)
                            {
                                if (l == "GOODLUCK") break;
                                this.RegisterNode (NodeInfo.Parse (l, protVer));
                            }
                        }
                        else
                        {
                            this.manager.FireHandshakeFailed (node.EndPoint, HandshakePhase.EstablishSession, null);
                        }
                        stream.Close();
                        outgoing.Close();
                    }
                    else if (protVer.Major == Protocol.VERSION_MAJOR)
                    {
                        int verA = 0, verB = 0, verC = 0, verD = 0;
                        Guid peerId = Guid.Empty;
                        Version progVer;
                        if (protVer < Protocol.VersionToSendProgVer)
                        {
                            progVer = new Version (0, 0, 0, 0);
                        }
                        else
                        {
                            // The client writes its program version and peer id before reading the
                            // peer's, the reverse of DoListen's order, so neither side blocks
                            // waiting for the other.
                            NetUtility.WriteIntAsNetworkOrder (stream,
                                Utility.ProgramVersion.Major);
                            NetUtility.WriteIntAsNetworkOrder (stream,
                                Utility.ProgramVersion.Minor);
                            NetUtility.WriteIntAsNetworkOrder (stream,
                                Utility.ProgramVersion.Build);
                            NetUtility.WriteIntAsNetworkOrder (stream,
                                Utility.ProgramVersion.Revision);
                            if (protVer >= Protocol.VersionToSendPeerId)
                                Utility.WriteBytes (stream, this.manager.PeerId.ToByteArray());
                            stream.Flush();
                            verA = NetUtility.ReadIntAsNetworkOrder (stream);
                            verB = NetUtility.ReadIntAsNetworkOrder (stream);
                            verC = NetUtility.ReadIntAsNetworkOrder (stream);
                            verD = NetUtility.ReadIntAsNetworkOrder (stream);
                            if (verA == -1 || verB == -1 || verC == -1 || verD == -1)
                            {
                                this.manager.FireHandshakeFailed (node.EndPoint, HandshakePhase.ExchangeProgramVersion, null);
                                throw new IOException ("Target computer shut the connection down immediately after established.");
                            }
                            progVer = new System.Version (verA, verB, verC, verD);
                            if (protVer >= Protocol.VersionToSendPeerId)
                            {
                                byte[] peerBytes = Utility.ReadBytes (stream, 16);
                                if (peerBytes == null || peerBytes.Length != 16)
                                {
                                    this.manager.FireHandshakeFailed (node.EndPoint, HandshakePhase.ExchangePeerId, null);
                                    throw new IOException ("PeerId is lacking or too short");
                                }
                                // All 16 bytes are read regardless, but the id is kept only for
                                // program 2.18 or later; otherwise peerId stays Guid.Empty.
                                if (progVer >= new Version (2, 18))
                                    peerId = new Guid (peerBytes);
                            }
                        }

                        if (this.OnEstablished != null)
                        {
                            this.OnEstablished (outgoing, protVer, progVer, peerId);
                        }
                        else
                        {
                            stream.Close();
                            outgoing.Close();
                        }
                        // Success is reported even when no handler took the connection.
                        return true;
                    }
                    else
                    {
                        // A different nonzero major means an incompatible protocol: the event is
                        // raised, and the exception that follows sets node.Failed in the outer
                        // catch.
                        this.manager.FireDetectNewProtocol (protVer);
                        throw new InvalidOperationException ("Ixrodor aborted to connect peers because new version protocol was detected.");
                    }
                    // Reached only after an error reply from the peer.
                    return false;
                }
                catch
                {
                    // Closes the stream on any failure inside the exchange and rethrows, so the
                    // outer handlers mark the node and close the client.
                    stream.Close();
                    throw;
                }
            }
            catch (SocketException)
            {
                // Connection Timeout
                node.Failed = true;
                outgoing.Close();
            }
            catch (Exception ex)
            {
                Trace.WriteLine (ex);
                node.Failed = true;
                outgoing.Close();
            }
            return false;
        }

        /// <summary>
        /// Dials a given address and port outside the cache; the result is discarded, and a failure
        /// marks only this temporary NodeInfo.
        /// </summary>
        public void ConnectPeer (IPAddress address, int port)
        {
            this.ConnectPeer (new NodeInfo (new IPEndPoint (address, port)));
        }

        private void ImportEntryPointList (IPAddress myaddress)
        {
            // The reply is a list of entries separated by ';', each holding comma-separated
            // address, port and local update time. Example: "A,P,T;" yields one node, and the
            // empty piece after the final ';' has fewer than three fields and is skipped.
            string list = NetUtility.QueryOfficialServer ("p2p.php", new string[] {
                "command=introduce",
                "category=" + this.manager.Category,
            });
            if (list == null)
            {
                // A missing reply is reported as a server error and nothing is imported.
                this.manager.FireServerError (null, null);
                return;
            }
            int n = 0;
            foreach (string[] parts in list.Split (';').Select (line => line.Split (',')))
            {
                if (parts.Length < 3) continue;
                // IPAddress.Parse, int.Parse and DateTime.Parse throw on malformed fields; that
                // aborts the rest of the import, and DoMaintain's catch logs it.
                IPAddress addr = IPAddress.Parse (parts[0]);
                int port = int.Parse (parts[1]);
                // An entry carrying this node's own global address is dialed through loopback
                // instead.
                if (addr.Equals (myaddress))
                    addr = IPAddress.Loopback;
                // Times are read as local time and stored in the node as UTC.
                DateTime date = DateTime.Parse (parts[2], null, System.Globalization.DateTimeStyles.AssumeLocal);
                this.RegisterNode (new NodeInfo (new IPEndPoint (addr, port), date.ToUniversalTime()));
                ++n;
            }
            // Fires PeerNotFound when no entry had all three fields.
            if (n == 0)
                this.manager.FirePeerNotFound (this.manager.Category);
        }

        private void DoAdvertise()
        {
            Thread.CurrentThread.Name = "P2P:ADVT";
            Thread.CurrentThread.IsBackground = true;
            while (!this.Disposed)
            {
                try
                {
                    this.manager.ForEachSession (peer => {
                        this.manager.AdvertiseNodeInfo (peer);
                        return true;
                    });
                    // Dispose sets signalAdvertise to end the three-minute wait early, so the loop
                    // can see Disposed and exit.
                    this.signalAdvertise.WaitOne (TimeSpan.FromMinutes(3), true);
                }
                catch (Exception ex)
                {
                    // Failures, including one raised while advertising to a session, are logged
                    // and the loop continues.
                    Console.WriteLine (ex.ToString());
                }
            }
        }

        #region Debug utilities

        public NodeInfo[] GetCachedNodeInfo()
        {
            return this.nodecache.ToArray();
        }

        public void ReportStatus (System.Collections.Generic.Dictionary<string,string> dict)
        {
            int i = 1;
            // Keys are numbered from 1 in cache order, e.g. p2p:cache#1. Each value is the
            // endpoint and its update time as local HH:mm:ss, with "?" appended when the node is
            // marked failed.
            foreach (var node in this.nodecache.ToArray())
                dict ["p2p:cache#" + (i++)] = NetUtility.Serialize(node.EndPoint) + " @" + node.UpdatedTime.ToLocalTime().ToString ("HH:mm:ss") + (node.Failed ? "?" : "");
        }

        #endregion
    }
}
