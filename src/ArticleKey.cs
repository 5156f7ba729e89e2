/*
 * Wraps an absolute http or https URL as a value key for articles. Keys are compared and hashed by
 * their exact text, and the default value stands for no article.
 */
namespace Ixrodor
{
    using System;

    /// <summary>
    /// Names an article by its URL, e.g. http://host/board/1234567890. Invalid, the default value,
    /// is the key of no article.
    /// </summary>
    public struct ArticleKey : IEquatable<ArticleKey>
    {
        public static readonly ArticleKey Invalid = default(ArticleKey);

        readonly string url;

        ArticleKey(string url)
        {
            this.url = url;
        }

        public static ArticleKey Parse(string text)
        {
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new FormatException("not an article URL: " + text);

            return new ArticleKey(text);
        }

        public Uri PermanentUrl
        {
            // A new Uri is built on each call; on Invalid the URL is null, so this throws.
            get { return new Uri(this.url); }
        }

        public override string ToString()
        {
            return this.url ?? string.Empty;
        }

        public bool Equals(ArticleKey other)
        {
            return this.url == other.url;
        }

        public override bool Equals(object obj)
        {
            return obj is ArticleKey && this.Equals((ArticleKey)obj);
        }

        public override int GetHashCode()
        {
            return this.url == null ? 0 : this.url.GetHashCode();
        }
    }
}
