/*
 * Accepts inbound TCP peer connections on one port and keeps that port advertised. Start registers
 * each local IPv4 address with the manager under the listening port, starts the TcpListener, and
 * then launches two threads. DoListen runs the server half of the version handshake on each
 * accepted socket and passes the result to OnEstablished. DoPublish re-registers the node with the
 * central server every 15 minutes. Both threads loop until Disposed, and DisposeImpl stops the
 * listener first so the blocking accept can return.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Ixrodor.Providers.P2P
{
    public class PeerListener : DisposableImpl
    {
        public const int MAX_ACTIVE_CONNECTION = 4;
        public const int MAX_PASSIVE_CONNECTION = 6;

        public readonly int ListeningPort;
        private readonly PeerManager manager;
        private readonly TcpListener listener;
        private readonly Thread listening;
        private readonly Thread publisher;
        /// <summary>
        /// Receives the socket, protocol version, program version and peer id of each handshaken
        /// connection; with no handler attached, DoListen closes the connection instead.
        /// </summary>
        public event ConnectionHandler OnEstablished;
        /// <summary>
        /// Public endpoint made of the address reported by the central server and the listening
        /// port; only PublishNode sets it.
        /// </summary>
        private IPEndPoint entrypoint;

        public PeerListener (PeerManager manager, int port)
        {
            // Zero and negative ports are rejected here; the upper bound is left to TcpListener.
            if (port <= 0) throw new ArgumentException();
            this.manager = manager;
            this.ListeningPort = port;
            this.listener = new TcpListener (IPAddress.Any, port);
            this.listening = Chronos.CreateThread (this.DoListen);
            this.publisher = Chronos.CreateThread (this.DoPublish);
        }

        protected override void DisposeImpl()
        {
            // Stopping the listener makes a pending AcceptTcpClient throw a SocketException, which
            // DoListen catches, so the listening thread leaves its blocking call before it is
            // joined.
            this.listener.Stop();
            Utility.JoinSafely (this.listening);
            // The publisher spends most of its time in a 15-minute sleep, so it is interrupted
            // rather than only joined; DoPublish's catch swallows whatever that raises and the
            // loop then rechecks Disposed.
            this.publisher.Interrupt();
            Utility.JoinSafely (this.publisher);
        }

        public override string ToString()
        {
            // Pads the port to five digits, so port 80 gives "p#00080".
            return string.Format ("p#{0:00000}", this.ListeningPort);
        }

        public void Start()
        {
            // The lookup for each interface is wrapped on its own, so an interface whose
            // properties cannot be read is skipped without stopping the others.
            foreach (NetworkInterface netIf in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    foreach (UnicastIPAddressInformation info in netIf.GetIPProperties().UnicastAddresses)
                    {
                        if (info.Address.AddressFamily == AddressFamily.InterNetwork)
                            this.manager.RegisterEntrypoint (new IPEndPoint (info.Address, this.ListeningPort));
                    }
                }
                catch {}
            }
            // The listener must be started before the listening thread runs, because
            // AcceptTcpClient on an unstarted TcpListener throws InvalidOperationException, which
            // DoListen does not catch.
            this.listener.Start();
            this.listening.Start();
            this.publisher.Start();
        }

        /// <summary>
        /// Asks the central server to register this node under the manager's category and port, and
        /// reads the reply text as this node's address as the server sees it. Returns false on no
        /// reply or a reply that is not an IP address, and leaves entrypoint unchanged in that
        /// case.
        /// </summary>
        private bool PublishNode()
        {
            string result = NetUtility.QueryOfficialServer ("p2p.php", new string[] {
                "command=register",
                "category=" + this.manager.Category,
                "port=" + this.ListeningPort,
            });
            IPAddress address;
            if (result == null || !IPAddress.TryParse (result, out address)) return false;
            this.entrypoint = new IPEndPoint (address, this.ListeningPort);
            this.manager.RegisterEntrypoint (this.entrypoint);
            return true;
        }

        private void DoListen()
        {
            Thread.CurrentThread.Name = "P2P:DoListen:" + this.ListeningPort;
            Thread.CurrentThread.IsBackground = true;

            while (!this.Disposed)
            {
                TcpClient incoming = null;
                try
                {
                    Chronos.UnregisterSelfThread();
                    incoming = this.listener.AcceptTcpClient();
                    Chronos.RegisterSelfThread();
                    // The 6 s send and 3 s receive timeouts bound the handshake, so a silent
                    // client cannot hold the single listening thread indefinitely.
                    incoming.SendTimeout = 6000;
                    incoming.ReceiveTimeout = 3000;
                    // A nonzero value for KeepAlive turns TCP keep-alive on for the accepted
                    // socket.
                    incoming.Client.SetSocketOption (
                        SocketOptionLevel.Socket,
                        SocketOptionName.KeepAlive,
                        180000);
                    NetworkStream stream = incoming.GetStream();
                    // The client speaks first with two bytes, major then minor protocol version;
                    // ReadByte returns -1 at end of stream, meaning the peer closed before sending
                    // them.
                    int verMajor = stream.ReadByte();
                    int verMinor = stream.ReadByte();
                    if (verMajor == -1 || verMinor == -1)
                    {
                        stream.Close();
                        incoming.Close();
                    }
                    else if (verMajor == Protocol.VERSION_MAJOR)
                    {
                        // Only the major number has to match; the client's minor number is kept in
                        // protocol and decides which optional handshake steps follow.
                        Version protocol = new Version (verMajor, verMinor);
                        // The reply mirrors the request with this node's own major and minor
                        // bytes, which ConnectPeer reads right after sending its own.
                        stream.WriteByte (Protocol.VERSION_MAJOR);
                        stream.WriteByte (Protocol.VERSION_MINOR);
                        stream.Flush();
                        Version program;
                        Guid peerId = Guid.Empty;
                        // Peers older than VersionToSendProgVer exchange nothing more, and their
                        // program version is recorded as 0.0.0.0.
                        if (protocol < Protocol.VersionToSendProgVer)
                        {
                            program = new Version (0, 0, 0, 0);
                        }
                        else
                        {
                            // In the longer handshake the listening side reads first. It takes
                            // four network-order integers of the client's program version and,
                            // from VersionToSendPeerId on, 16 peer id bytes, and only then writes
                            // its own. ConnectPeer writes first, so the two sides never wait on
                            // each other.
                            int verA = NetUtility.ReadIntAsNetworkOrder (stream);
                            int verB = NetUtility.ReadIntAsNetworkOrder (stream);
                            int verC = NetUtility.ReadIntAsNetworkOrder (stream);
                            int verD = NetUtility.ReadIntAsNetworkOrder (stream);
                            if (verA == -1 || verB == -1 || verC == -1 || verD == -1)
                                throw new IOException ("Target computer shut the connection down immediately after established.");
                            program = new Version (verA, verB, verC, verD);
                            if (protocol >= Protocol.VersionToSendPeerId)
                            {
                                byte[] peerBytes = Utility.ReadBytes (stream, 16);
                                if (peerBytes == null || peerBytes.Length != 16)
                                    throw new IOException ("PeerId is lacking or too short");
                                // The 16 bytes are always consumed to keep the stream aligned, but
                                // the id is kept only for program version 2.18 or later; otherwise
                                // peerId stays Guid.Empty.
                                if (program >= new Version (2, 18))
                                    peerId = new Guid (peerBytes);
                            }
                            NetUtility.WriteIntAsNetworkOrder (stream,
                                Utility.ProgramVersion.Major);
                            NetUtility.WriteIntAsNetworkOrder (stream,
                                Utility.ProgramVersion.Minor);
                            NetUtility.WriteIntAsNetworkOrder (stream,
                                Utility.ProgramVersion.Build);
                            NetUtility.WriteIntAsNetworkOrder (stream,
                                Utility.ProgramVersion.Revision);
                            if (protocol >= Protocol.VersionToSendPeerId)
                                Utility.WriteBytes (stream, this.manager.PeerId.ToByteArray());
                            stream.Flush();
                        }
                        // Counts every connection that passed the version exchange, whether or not
                        // a handler takes it; the increment is atomic since ReportStatus may read
                        // the counter from another thread.
                        Interlocked.Increment (ref this.perf_conn_accepted);
                        if (this.OnEstablished != null)
                            this.OnEstablished (incoming, protocol, program, peerId);
                        else
                        {
                            stream.Close();
                            incoming.Close();
                        }
                    }
                    else
                    {
                        // On a major mismatch the reply is a zero byte followed by an error code;
                        // ConnectPeer treats a major of 0 as this error marker and reads the code
                        // from the minor byte.
                        stream.WriteByte (0x00);
                        stream.WriteByte ((byte)ErrorCode.UNSUPPED_PROTOCOL_VERSION);
                        stream.Flush();
                        stream.Close();
                        incoming.Close();
                    }
                }
                catch (SocketException ex)
                {
                    // Socket への接続を示すスレッドなので、アボートした時は発生しえます。
                    if (!this.Disposed) Console.Error.WriteLine (ex.ToString());
                }
                catch (IOException iex)
                {
                    // An IOException means a client was accepted, so it is closed before the loop
                    // waits for the next connection.
                    Console.Error.WriteLine (iex.Message);
                    incoming.Close();
                }
            }
        }

        private void DoPublish()
        {
            Thread.CurrentThread.Name = "P2P:DoPublish:" + this.ListeningPort;
            Thread.CurrentThread.IsBackground = true;

            while (!this.Disposed)
            {
                try
                {
                    // The result is ignored: a failed registration is retried on the next
                    // 15-minute round, and any exception is swallowed so the loop keeps running.
                    this.PublishNode();
                    Chronos.Sleep (TimeSpan.FromMinutes(15));
                }
                catch {}
            }
        }

        private int perf_conn_accepted;

        #region Debug utilities

        public void ReportStatus (System.Collections.Generic.Dictionary<string,string> dict)
        {
            // Reports the accepted-connection count under the key p2p:acpt.
            dict ["p2p:acpt"] = this.perf_conn_accepted.ToString();
        }

        #endregion
    }
}
