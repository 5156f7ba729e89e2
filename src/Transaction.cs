/*
 * Holds one request transaction's id, command, request and response lines, with an optional
 * auto-reset signal that PrepareSignal creates and disposal closes.
 */
namespace Ixrodor.Providers.P2P {
	using System.Threading;
	
	class Transaction : DisposableImpl {
		public int TransactionId;
		public string Command;
		public string[] RequestData;
		public string[] ResponseData;
		public EventWaitHandle Signal;

		public Transaction(int tid) {
			this.TransactionId = tid;
		}

		protected override void DisposeImpl() {
			if (this.Signal != null) {
				this.Signal.Close();
				this.Signal = null;
			}
		}

		public void PrepareSignal() {
			this.Signal = Chronos.CreateAutoResetEvent(false);
		}
	}
}
