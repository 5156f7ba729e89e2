namespace Ixrodor
{
    using System;

    [Flags]
    public enum CommentType
    {
        None = 0,
        /// <summary>Received from a peer.</summary>
        Relayed = 1,
    }

    /// <summary>
    /// A comment of an article: its number, UTC time, body lines and data lines.
    /// </summary>
    public class Comment
    {
        public readonly int Number;
        public readonly DateTime Time;
        public readonly string[] Body;
        public readonly string[] Data;
        public readonly CommentType Type;

        public Comment(int number, DateTime time, string[] body, string[] data, CommentType type)
        {
            this.Number = number;
            this.Time = time;
            this.Body = body;
            this.Data = data;
            this.Type = type;
        }
    }

    /// <summary>
    /// The fields of a comment, as peers of old protocols take them.
    /// </summary>
    public class CommentContents
    {
        public int Number;
        public DateTime? Time;
        public string Author;
        public string Trip;
        public string Mail;
        public string Hash;
    }
}
