namespace Ixrodor
{
    using System;
    using System.Threading;

    /// <summary>
    /// Base of the disposable parts: Dispose marks the object disposed, so that its own threads
    /// leave their loops, and then runs DisposeImpl once. No lock is held meanwhile, since
    /// sessions dispose themselves from their own threads.
    /// </summary>
    public abstract class DisposableImpl : IDisposable
    {
        int disposed;

        public bool Disposed
        {
            get { return Volatile.Read(ref this.disposed) != 0; }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref this.disposed, 1) != 0)
                return;

            this.DisposeImpl();
        }

        protected abstract void DisposeImpl();
    }
}
