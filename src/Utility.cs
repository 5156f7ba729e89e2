namespace Ixrodor
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Threading;

    public static class Utility
    {
        const string DateFormat = "yyyy/MM/dd HH:mm:ss.FFF";

        /// <summary>
        /// The version of this library, sent to peers in the handshake.
        /// </summary>
        public static readonly Version ProgramVersion = typeof(Utility).Assembly.GetName().Version;

        /// <summary>
        /// Waits for a thread to end, unless it was never started or it is the calling thread.
        /// </summary>
        public static void JoinSafely(Thread thread)
        {
            if (thread == null || thread == Thread.CurrentThread)
                return;
            if ((thread.ThreadState & ThreadState.Unstarted) != 0)
                return;

            thread.Join();
        }

        public static string Serialize(DateTime time)
        {
            return time.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads back what Serialize wrote; the kind of the result is unspecified.
        /// </summary>
        public static DateTime GetDateTime(string text)
        {
            return DateTime.ParseExact(text, DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads count bytes; fewer when the stream ends first.
        /// </summary>
        public static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            var read = stream.ReadAtLeast(buffer, count, false);
            return read == count ? buffer : buffer[..read];
        }

        public static void WriteBytes(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        public static void DisposeIfNotNull(IDisposable disposable)
        {
            if (disposable != null)
                disposable.Dispose();
        }
    }
}
