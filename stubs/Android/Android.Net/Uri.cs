// Stand-in for Android.Net.Uri (Mono.Android): a parsed URI reference, lenient as Android's Uri.parse.
using System;

namespace Android.Net
{
    /// <summary>
    /// Parse never fails: a string without a scheme (such as "example.com/page") gives a URI with
    /// a null Scheme, as on Android.
    /// </summary>
    public sealed class Uri : Java.Lang.Object
    {
        readonly string _text;

        Uri(string text)
        {
            _text = text;
            var colon = text.IndexOf(':');
            var firstDelimiter = text.IndexOfAny(new[] { '/', '?', '#' });
            if (colon > 0 && (firstDelimiter < 0 || colon < firstDelimiter))
            {
                Scheme = text.Substring(0, colon);
            }
            var rest = Scheme != null ? text.Substring(colon + 1) : text;
            var hash = rest.IndexOf('#');
            if (hash >= 0)
            {
                rest = rest.Substring(0, hash);
            }
            var question = rest.IndexOf('?');
            if (question >= 0)
            {
                EncodedQuery = rest.Substring(question + 1);
                rest = rest.Substring(0, question);
            }
            if (rest.StartsWith("//"))
            {
                var pathStart = rest.IndexOf('/', 2);
                rest = pathStart >= 0 ? rest.Substring(pathStart) : string.Empty;
            }
            EncodedPath = rest;
        }

        public static Uri Parse(string uriString)
        {
            if (uriString == null)
            {
                throw new ArgumentNullException(nameof(uriString));
            }
            return new Uri(uriString);
        }

        public string Scheme { get; }

        public string EncodedPath { get; }

        public string EncodedQuery { get; }

        /// <summary>
        /// The decoded path.
        /// </summary>
        public string Path => System.Uri.UnescapeDataString(EncodedPath);

        /// <summary>
        /// The decoded query, or null when the URI has none.
        /// </summary>
        public string Query => EncodedQuery == null ? null : System.Uri.UnescapeDataString(EncodedQuery);

        public override string ToString()
        {
            return _text;
        }
    }
}
