/*
 * Keeps one crawler per subscribed article and has each one periodically ask its passive
 * subscriber peers to resend news. PeerConductor listens to the manager's events: eligible new
 * sessions subscribe to the default list, disconnected ones quit every crawler, and BROADCAST
 * packets reach their article's crawler or the default one. Each PeerCrawler's thread sleeps on an
 * auto-reset event, picks the subscriber heard from least recently, and sends it a RETRIEVE notify
 * once both the global spacing and that peer's quiet time have run out.
 */
namespace Ixrodor.Providers.P2P {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;

	//--------------------------------

	class PeerCrawler : DisposableImpl {
		/// <summary>
		/// Guarded by locking the dictionary itself, while each SubscriberInfo locks its own
		/// timestamp.
		/// </summary>
		readonly Dictionary<PeerSession, SubscriberInfo> subscribers = new Dictionary<PeerSession, SubscriberInfo>();
		readonly PeerConductor conductor;
		readonly ArticleKey? article;
		/// <summary>
		/// Starts signalled so the first pass runs at once, and Join, Quit and disposal set it so
		/// the crawl thread recomputes its timing.
		/// </summary>
		readonly AutoResetEvent signal = new AutoResetEvent(true);
		readonly Thread crawler;

		public PeerCrawler(PeerConductor conductor, ArticleKey? article) {
			this.conductor = conductor;
			this.article = article;
			this.crawler = new Thread(this.Crawl);
			this.crawler.Start();
		}

		protected override void DisposeImpl() {
			// Wakes the crawl thread from any wait so it can see Disposed and leave its loop
			// before the join.
			this.signal.Set();
			Utility.JoinSafely(this.crawler);
		}

		public int SubscriberCount {
			get {
				return this.subscribers.Count;
			}
		}

		public void Join(PeerSession session) {
			lock (this.subscribers) {
				// Add throws if the session has already joined, and the quiet timer starts at join
				// time.
				this.subscribers.Add(session, new SubscriberInfo(Chronos.UtcNow));
			}
			this.signal.Set();
		}

		public void Quit(PeerSession session) {
			lock (this.subscribers) {
				if (this.subscribers.Remove(session)) {
					this.signal.Set();
				}
			}
		}

		public void ProcessIncomingPacket(PeerSession session, ArticleKey article) {
			if (!session.Passive)
				return;
			SubscriberInfo info = null;
			lock (this.subscribers) {
				this.subscribers.TryGetValue(session, out info);
			}
			if (info != null) {
				// Any packet routed here from the peer counts as activity, moving it back in the
				// crawl order and postponing its next RETRIEVE.
				info.LastRecv = Chronos.UtcNow;
			}
		}

		class SubscriberInfo {
			DateTime lastrecv;
			public SubscriberInfo(DateTime time) {
				if (time.Kind != DateTimeKind.Utc)
					throw new ArgumentException();
				this.lastrecv = time;
			}
			public DateTime LastRecv {
				get {
					lock (this) {
						return this.lastrecv;
					}
				}
				set {
					lock (this) {
						this.lastrecv = value;
					}
				}
			}
		}

		static readonly TimeSpan INTERVAL_MIN = TimeSpan.FromSeconds(1.0);
		static readonly TimeSpan INTERVAL_MAX = TimeSpan.FromSeconds(12.0);
		static readonly TimeSpan INTERVAL_ADJ = TimeSpan.FromSeconds(2.0);
		void Crawl() {
			Thread.CurrentThread.Name = string.Concat("P2P:CRAWL:", this.article);
			Thread.CurrentThread.IsBackground = true;

			// Starting at now makes the first request wait one full interval after the first
			// subscriber appears.
			DateTime lastRequest = Chronos.UtcNow;
			while (!this.Disposed) {
				KeyValuePair<PeerSession, SubscriberInfo>[] array = this.subscribers.ToArrayLockedWith(this.subscribers);
				if (array.Length == 0) {
					this.signal.WaitOne();
					continue;
				}

				// The global spacing shrinks as subscribers grow: with 3 subscribers it is 1 +
				// 11/3 ≈ 4.67 s, and with 1 it is 12 s.
				TimeSpan reqInterval = PeerCrawler.INTERVAL_MIN + (PeerCrawler.INTERVAL_MAX - PeerCrawler.INTERVAL_MIN).Divide(array.Length);

				TimeSpan remaining = Chronos.UtcNow - lastRequest;
				if (remaining < reqInterval) {
					this.signal.WaitOne(reqInterval - remaining);
					continue;
				}

				KeyValuePair<PeerSession, SubscriberInfo> dest = array.OrderBy((s) => s.Value.LastRecv).First();
				// This is the time until that peer is due, since it must be quiet for 12 s plus 1
				// s per other subscriber, e.g. 14 s with 3 subscribers, so a peer silent for 10 s
				// leaves 4 s.
				remaining = PeerCrawler.INTERVAL_MAX + PeerCrawler.INTERVAL_MIN.Multiply(array.Length - 1) - (Chronos.UtcNow - dest.Value.LastRecv);

				// Up to 2 s early is accepted rather than sleeping again.
				if (remaining > PeerCrawler.INTERVAL_ADJ) {
					this.signal.WaitOne(remaining);
					continue;
				}

				PeerSession session = dest.Key;
				try {
					if (this.article == null) {
						session.SendNotify("RETRIEVE");
					} else {
						session.SendNotify("RETRIEVE", this.article.ToString());
					}
					// Both stamps move only on a successful send, so if it throws, the same peer
					// stays first on the next pass.
					dest.Value.LastRecv = lastRequest = Chronos.UtcNow;
				} catch { }
			}
		}
	}

	//--------------------------------

	class PeerConductor : DisposableImpl {
		readonly PeerManager manager;
		readonly Dictionary<ArticleKey, PeerCrawler> crawlers = new Dictionary<ArticleKey, PeerCrawler>();
		DateTime earlyint = DateTime.MaxValue;
		DateTime letestint = DateTime.MinValue;
		public PeerConductor(PeerManager manager) {
			this.manager = manager;
		}
		protected override void DisposeImpl() {
			foreach (KeyValuePair<ArticleKey, PeerCrawler> s in this.crawlers.FlushLocked())
				s.Value.Dispose();
		}
		public override string ToString() {
			return this.manager.ToString();
		}

		//--------

		static bool IsTargetSession(PeerSession session) {
			if (!session.Passive)
				return false;
			if (session.ProtocolVersion < Protocol.VersionToCrawl)
				return false;
			return true;
		}

		static readonly ArticleKey[] DefaultSubscriptionList = { ArticleKey.Invalid };
		public void Start() {
			this.manager.OnDidEstablishSession += this.manager_OnDidEstablishSession;
			this.manager.OnDisconnectedSession += this.manager_OnDisconnectedSession;
			this.manager.OnPacketIncoming += this.manager_OnPacketIncoming;
		}
		void manager_OnDidEstablishSession(ISession session_) {
			PeerSession session = (PeerSession)session_;
			try {
				if (!IsTargetSession(session))
					return;

				this.UpdateSubscriptions(session, PeerConductor.DefaultSubscriptionList);
			} catch { }
		}
		void manager_OnDisconnectedSession(ISession session_) {
			PeerSession session = (PeerSession)session_;
			try {
				if (!IsTargetSession(session))
					return;
				foreach (KeyValuePair<ArticleKey, PeerCrawler> s in this.crawlers.ToArrayLocked()) {
					s.Value.Quit(session);
				}
				this.UpdateSubscriptions(session, new ArticleKey[0]);   // disposes the crawlers left empty
			} catch { }
		}

		void manager_OnPacketIncoming(ISession session_, int transactionId, string command, string[] lines) {
			PeerSession session = (PeerSession)session_;

			if (command != "BROADCAST" || lines.Length == 0)
				return;

			ArticleKey article = PeerManager.ConvertToArticleKey(session, lines[0]);
			PeerCrawler crawler;
			// Packets for an article without its own crawler fall back to the default crawler kept
			// under ArticleKey.Invalid.
			lock (this.crawlers)
				if (!this.crawlers.TryGetValue(article, out crawler))
					this.crawlers.TryGetValue(ArticleKey.Invalid, out crawler);
			if (crawler != null) {
				crawler.ProcessIncomingPacket(session, article);
			}
		}

		public void UpdateSubscriptions(PeerSession session, ArticleKey[] subscriptions) {
			if (!IsTargetSession(session))
				return;

			// These are set differences against the session's previous list, so only changed
			// articles join or quit crawlers.
			ArticleKey[] dels = session.Subscriptions.Except(subscriptions).ToArray();
			ArticleKey[] adds = subscriptions.Except(session.Subscriptions).ToArray();
			session.Subscriptions = subscriptions;

			List<PeerCrawler> disposed = new List<PeerCrawler>();
			lock (this.crawlers) {
				foreach (ArticleKey key in dels) {
					PeerCrawler crawler;
					if (this.crawlers.TryGetValue(key, out crawler)) {
						crawler.Quit(session);
						if (crawler.SubscriberCount == 0) {
							this.crawlers.Remove(key);
							disposed.Add(crawler);
						}
					}
				}
				foreach (ArticleKey key in adds) {
					PeerCrawler crawler;
					if (!this.crawlers.TryGetValue(key, out crawler)) {
						this.crawlers[key] = crawler = new PeerCrawler(this, key);
					}
					crawler.Join(session);
				}
			}
			// Disposal wakes each crawl thread and waits on it through JoinSafely, so it runs on
			// the thread pool outside the crawlers lock.
			ThreadPool.QueueUserWorkItem((object e) => {
				foreach (PeerCrawler crawler in disposed)
					crawler.Dispose();
			});
		}
	}
}
