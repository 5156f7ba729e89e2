/*
 * One live peer connection, inbound or outbound, that exchanges line-based messages. After
 * construction, Start swaps listening ports and only then starts a receive thread and a send
 * thread. SendNotify and SendNotifySync queue notifications, and the send thread writes them out.
 * The receive thread parses each message and either completes a known transaction or hands a new
 * request to the manager's Respond. The session disposes itself on end of stream, after writing
 * BYE, or when either thread fails, and disposal unregisters it from the manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;

namespace Ixrodor.Providers.P2P
{
    internal class PeerSession : DisposableImpl, ISession
    {
        /// <summary>
        /// Keyed by transaction id and filled only by the receive thread, which treats an id
        /// already present as a reply and an unseen id as a new request.
        /// </summary>
        private readonly Dictionary<int, Transaction> transactions = new Dictionary<int, Transaction>();
        public readonly Guid PeerId = Guid.Empty;
        public readonly bool PassiveConnection;
        private readonly IPEndPoint remoteep;
        private readonly PeerManager manager;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly NetworkReader reader;
        private readonly NetworkWriter writer;
        private readonly Thread threadRecv, threadSend;
        internal int ListeningPort = -1;
        public readonly Version ProtocolVersion;
        public readonly Version ProgramVersion;
        /// <summary>
        /// Read by PeerMaintainer, with RemoteEndPoint, to avoid dialing endpoints that already
        /// belong to a session.
        /// </summary>
        public IPEndPoint[] EntryPointList = new IPEndPoint[0];
        public ArticleKey[] Subscriptions = new ArticleKey[0];
        private readonly EventWaitHandle signalSend = Chronos.CreateAutoResetEvent(false);
        private readonly Queue<Transaction> queue = new Queue<Transaction>();
        private int seed;

        public PeerSession(PeerManager manager, TcpClient client, Version protocol, Version program,
                           Guid peerId, bool servermode)
        {
            this.PassiveConnection = servermode;
            this.ProtocolVersion = protocol;
            this.ProgramVersion = program;
            this.PeerId = peerId;
            // The remote endpoint is captured now, so RemoteEndPoint and the thread names stay
            // available after the socket is closed.
            this.remoteep = (IPEndPoint)client.Client.RemoteEndPoint;
            this.manager = manager;
            this.client = client;
            // Ids are drawn by adding 2 to seed. An outbound session numbers its messages 2, 4, 6,
            // and an inbound one, starting from 1, numbers them 3, 5, 7, so the two ends of a
            // connection never pick the same id.
            if (servermode) seed++;
            this.stream = client.GetStream();
            this.reader = new NetworkReader(this.stream);
            this.writer = new NetworkWriter(this.stream);
            this.threadRecv = Chronos.CreateThread(this.DoReceiveMessage);
            this.threadSend = Chronos.CreateThread(this.DoSendMessage);
        }

        public override string ToString()
        {
            try
            {
                // Reads the live socket, which can throw once it is closed; the fallback text is
                // returned then.
                return this.client.Client.RemoteEndPoint.ToString();
            }
            catch
            {
                return "(N/A)";
            }
        }

        protected override void DisposeImpl()
        {
            // Unregisters from the manager, then wakes the send thread and closes stream and
            // client, so both worker threads leave their blocking calls before they are joined.
            this.manager.UnregisterPeerSession(this);
            this.signalSend.Set();
            try
            {
                this.writer.Close();
                this.reader.Close();
                this.stream.Close();
            }
            catch (IOException) { }
            try
            {
                this.client.Close();
            }
            catch (IOException) { }
            Utility.JoinSafely(this.threadRecv);
            Utility.JoinSafely(this.threadSend);
            // Any transaction still queued has its signal set, so a SendNotifySync caller waiting
            // on it returns instead of running into its five-second timeout.
            lock (this.queue)
            {
                while (this.queue.Count > 0)
                {
                    Transaction t = this.queue.Dequeue();
                    if (t.Signal != null) t.Signal.Set();
                }
            }
            this.signalSend.Close();
        }

        public void Start()
        {
            // Each end writes its listening port as one text line before reading the other's, so
            // the exchange cannot deadlock. The worker threads start only after a parsable port
            // arrives; end of stream or a non-numeric line raises the handshake-failed event and
            // throws.
            this.writer.WriteLine(this.manager.ListeningPort);
            this.writer.Flush();
            string port = this.reader.ReadLine();
            if (port == null)
            {
                this.manager.FireHandshakeFailed(this.remoteep, HandshakePhase.Engage, null);
                throw new IOException("初期ネゴシエートが完了する前に切断されました。");
            }
            if (!int.TryParse(port, out this.ListeningPort))
            {
                this.manager.FireHandshakeFailed(this.remoteep, HandshakePhase.Engage, "データの形式が正しくありません。");
                throw new IOException("初期ネゴシエートに失敗しました。");
            }
            this.manager.FireHandshakeCompleted(this.remoteep, this.ProtocolVersion, this.ProgramVersion);
            this.threadRecv.Start();
            this.threadSend.Start();
        }

        public bool Passive
        {
            get { return this.PassiveConnection; }
        }

        Version ISession.ProtocolVersion
        {
            get { return this.ProtocolVersion; }
        }

        Version ISession.ProgramVersion
        {
            get { return this.ProgramVersion; }
        }

        Guid ISession.PeerId
        {
            get { return this.PeerId; }
        }

        public IPEndPoint RemoteEndPoint
        {
            get { return this.remoteep; }
        }

        internal void Shutdown()
        {
            // BYE is queued asynchronously; once the send thread has written it, that thread
            // returns and its finally block disposes the session.
            this.SendNotify("BYE");
        }

        private void DoReceiveMessage()
        {
            Thread.CurrentThread.Name = "P2P:RECV:" + NetUtility.Serialize (this.remoteep);
            Thread.CurrentThread.IsBackground = true;
            try
            {
                while (!this.Disposed)
                {
                    if (!this.DoReceiveMessageInternal()) break;   // 接続終了要求
                }
                this.Dispose();   // the peer has closed the connection
            }
            catch (Exception ex)
            {
                // Errors raised after disposal come from the closed stream and are not printed.
                if (!this.Disposed) Console.Write (ex.ToString());
                this.Dispose();
            }
        }

        // return false if EOF (e.g. connection has been closed).
        private bool DoReceiveMessageInternal()
        {
            // There is no timeout while waiting for the first line of a message, since a peer may
            // stay idle; once a message has started, each further line must arrive within 3
            // seconds.
            this.client.ReceiveTimeout = 0;   // wait infinitely
            Chronos.UnregisterSelfThread();
            string transid = this.reader.ReadLine();
            Chronos.RegisterSelfThread();
            if (transid == null) return false;   // EOF: server has closed the connection
            this.client.ReceiveTimeout = 3000;
            // Wire format, one value per line: transaction id, argument count plus one (the
            // command counts), command, then the arguments. Example: id 7 with command PING and no
            // arguments arrives as 7, 1, PING. A count of 0 or less is rejected.
            int transactionId = int.Parse(transid);
            int nargs = int.Parse(this.reader.ReadLine()) - 1;
            string command = this.reader.ReadLine();
            if (nargs < 0) throw new IOException("Invalid argument count: " + (nargs + 1));
            List<string> args = new List<string>();
            if (this.ProtocolVersion < Protocol.VersionToEncodeContents)
            {
                for (int i = 0 ; i<nargs ; i++) args.Add(this.reader.ReadLine());
            }
            else
            {
                for (int i = 0; i < nargs; i++)
                {
                    // Newer protocols carry each argument HTML-encoded, with line breaks written
                    // as <br>. The marker is turned back into a newline before decoding, and
                    // because the sender encoded first, a literal <br> in the data travelled as
                    // &lt;br&gt; and is not mistaken for a marker.
                    string line = this.reader.ReadLine().Replace("<br>", Environment.NewLine);
                    args.Add(HttpUtility.HtmlDecode(line));
                }
            }
            string[] data = args.ToArray();
            this.manager.FirePacketIncoming (this, transactionId, command, data);
            if (this.transactions.ContainsKey (transactionId))
            {
                Transaction tx = this.transactions[transactionId];
                tx.Command = command;
                tx.ResponseData = data;
                tx.Signal.Set();
            }
            else
            {
                Transaction tx = new Transaction (transactionId);
                tx.Command = command;
                tx.RequestData = data;
                this.transactions[transactionId] = tx;
                this.manager.Respond (this, tx);
            }
            return true;
        }

        private void DoSendMessage()
        {
            Thread.CurrentThread.Name = "P2P:SEND:" + NetUtility.Serialize (this.remoteep);
            Thread.CurrentThread.IsBackground = true;
            try
            {
                bool shutdowning = false;
                while (!this.Disposed)
                {
                    // Count is read outside the lock only as a quick check; TryDequeue under the
                    // lock decides, and the inner loop ends if DisposeImpl emptied the queue in
                    // between.
                    while (this.queue.Count > 0)
                    {
                        Transaction t;
                        lock (this.queue) if (!this.queue.TryDequeue(out t)) break;
                        try
                        {
                            if (!shutdowning)
                            {
                                this.writer.WriteLine(t.TransactionId);
                                this.writer.WriteLine(t.RequestData.Length + 1);
                                this.writer.WriteLine(t.Command);
                                if (this.ProtocolVersion < Protocol.VersionToEncodeContents)
                                {
                                    foreach (string s in t.RequestData)
                                        this.writer.WriteLine(s);
                                }
                                else
                                {
                                    foreach (string s in t.RequestData)
                                    {
                                        // A null argument is sent as an empty line and arrives as
                                        // an empty string, not null.
                                        if (s == null) this.writer.WriteLine();
                                        else
                                        {
                                            string ss = HttpUtility.HtmlEncode(s);
                                            // The IndexOfAny test skips the replacements for
                                            // single-line values; "\r\n" is replaced first, so a
                                            // Windows line break becomes one <br>, not two.
                                            if (ss.IndexOfAny(CrLfArray) >= 0)
                                            {
                                                ss = ss.Replace("\r\n", "<br>");
                                                ss = ss.Replace("\r", "<br>");
                                                ss = ss.Replace("\n", "<br>");
                                            }
                                            this.writer.WriteLine(ss);
                                        }
                                    }
                                }
                                this.writer.Flush();
                                this.manager.FirePacketOutgoing(this, t.TransactionId, t.Command, t.RequestData);
                                if (t.Command == "BYE")
                                {
                                    // BYE コマンドを送信したらセッションを終わります。
                                    return;
                                }
                            }
                            else
                            {
                                Console.WriteLine("can't send request after shutdown: {0} {1}", t.Command, string.Join(" ", t.RequestData));
                            }
                        }
                        finally
                        {
                            // Set even when writing failed, so a synchronous sender is never left
                            // waiting for a message that will not be written.
                            if (t.Signal != null) t.Signal.Set();
                        }
                    }
                    // Sleeps until SendNotifyInternal or DisposeImpl sets the auto-reset event.
                    this.signalSend.WaitOne();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("DoSendMessage Error: {0} ({1} / {2})", remoteep, ProtocolVersion, ProgramVersion);
                Console.WriteLine ("PeerId: {0}", PeerId);
                Console.Write (ex.ToString());
            }
            finally
            {
                // Every exit from the send loop, including the return after BYE, disposes the
                // session.
                this.Dispose();
            }
        }
 
        private void SendNotifyInternal (bool sync, string cmd, string[] args)
        {
            // Takes the next id from seed; for a synchronous send, PrepareSignal gives the
            // transaction a signal that the send thread sets after writing it.
            using (Transaction tx = new Transaction (Interlocked.Add (ref seed, 2))) {
                tx.Command = cmd;
                tx.RequestData = args;
                if (sync) tx.PrepareSignal();
                try
                {
                    lock (this)
                    {
                        // The Disposed check and the enqueue happen under the same queue lock that
                        // DisposeImpl takes while draining.
                        lock (this.queue)
                        {
                            if (this.Disposed)
                                throw new ObjectDisposedException ("PeerSession:SendNotifyInternal");
                            this.queue.Enqueue (tx);
                        }
                    }
                    this.signalSend.Set();
                    // A synchronous send fails with IOException if the message has not been
                    // handled within 5 seconds.
                    if (sync && !tx.Signal.WaitOne (TimeSpan.FromSeconds(5.0)))
                        throw new IOException ("Synchronous Notification Failed");

                }
                catch
                {
                    // Asynchronous sends swallow every failure, including a disposed session;
                    // synchronous sends rethrow.
                    if (sync) throw;
                }
            }
        }

        public void SendNotify(string cmd, params string[] args)
        {
            this.SendNotifyInternal (false, cmd, args);
        }

        public void SendNotifySync (string cmd, params string[] args)
        {
            this.SendNotifyInternal (true, cmd, args);
        }

        private static char[] CrLfArray = new char[] { '\r', '\n' };
        private static string[] LineBreaker = new string[] { Environment.NewLine };

        #region Public API

        /// <summary>
        /// Public form of SendNotify: queues the message and returns without waiting.
        /// </summary>
        public void SendAsync(string command, params string[] args)
        {
            this.SendNotify(command, args);
        }

        #endregion
    }
}
