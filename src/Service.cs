namespace Ixrodor
{
    /// <summary>
    /// The board service whose comments are relayed.
    /// </summary>
    public class Service
    {
        public CommentType CheckCommentType(int number, string[] body, string[] data)
        {
            return CommentType.None;
        }

        /// <summary>
        /// The comment's fields; its data lines hold author, trip, mail and hash in that order.
        /// </summary>
        public CommentContents ExtractCommentContents(Comment comment)
        {
            var data = comment.Data ?? new string[0];
            return new CommentContents
            {
                Number = comment.Number,
                Time = comment.Time,
                Author = data.Length > 0 ? data[0] : null,
                Trip = data.Length > 1 ? data[1] : null,
                Mail = data.Length > 2 ? data[2] : null,
                Hash = data.Length > 3 ? data[3] : null,
            };
        }
    }
}
