namespace Ixrodor
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// The clock and the thread factory of the library. It keeps the set of its threads that are
    /// running; a thread that waits on the network unregisters itself meanwhile.
    /// </summary>
    public static class Chronos
    {
        static readonly HashSet<Thread> running = new HashSet<Thread>();

        public static DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }

        public static Thread CreateThread(ThreadStart start)
        {
            return new Thread(() =>
            {
                RegisterSelfThread();
                try
                {
                    start();
                }
                finally
                {
                    UnregisterSelfThread();
                }
            });
        }

        public static EventWaitHandle CreateAutoResetEvent(bool initialState)
        {
            return new AutoResetEvent(initialState);
        }

        public static void Sleep(TimeSpan span)
        {
            Thread.Sleep(span);
        }

        public static void RegisterSelfThread()
        {
            lock (running)
                running.Add(Thread.CurrentThread);
        }

        public static void UnregisterSelfThread()
        {
            lock (running)
                running.Remove(Thread.CurrentThread);
        }
    }
}
