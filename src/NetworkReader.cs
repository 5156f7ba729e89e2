namespace Ixrodor
{
    using System.IO;
    using System.Text;

    /// <summary>
    /// Reads UTF-8 text lines, ended by CRLF or LF, from a stream; null at its end.
    /// </summary>
    public class NetworkReader
    {
        readonly StreamReader reader;

        public NetworkReader(Stream stream)
        {
            this.reader = new StreamReader(stream, new UTF8Encoding(false), false);
        }

        public string ReadLine()
        {
            return this.reader.ReadLine();
        }

        public void Close()
        {
            this.reader.Close();
        }
    }

    /// <summary>
    /// Writes UTF-8 text lines ended by CRLF to a stream.
    /// </summary>
    public class NetworkWriter
    {
        readonly StreamWriter writer;

        public NetworkWriter(Stream stream)
        {
            this.writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n" };
        }

        public void WriteLine()
        {
            this.writer.WriteLine();
        }

        public void WriteLine(object value)
        {
            this.writer.WriteLine(value);
        }

        public void Flush()
        {
            this.writer.Flush();
        }

        public void Close()
        {
            this.writer.Close();
        }
    }
}
