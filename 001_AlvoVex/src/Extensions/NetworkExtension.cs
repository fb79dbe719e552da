using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using AlvoVex.Helpers;

namespace AlvoVex.Extensions
{
    public static class NetworkExtension
    {
        public static bool IsTextContent(this MediaTypeHeaderValue mediaType) =>
            mediaType.MediaType.StartsWith("text/")
            || mediaType.MediaType == "application/javascript"
            || mediaType.MediaType == "application/json"
            || mediaType.MediaType == "application/ld+json"
            || mediaType.MediaType == "application/vnd.api+json"
            || mediaType.MediaType == "application/xml"
            || mediaType.MediaType == "application/xhtml+xml";

        /// <summary>
        /// Deserializes the HTTP content as Json
        /// </summary>
        /// <typeparam name="T">Type of serialized json object</typeparam>
        /// <param name="httpContent">HTTP Content</param>
        /// <returns>Returns the deserialized object</returns>
        public async static Task<T> ReadAsJsonAsync<T>(this HttpContent httpContent)
        {
            // The stream is disposed once deserialization returns or throws.
            using (var stream = await httpContent.ReadAsStreamAsync())
            {
                return JsonConvertHelper.Deserialize<T>(stream);
            }
        }

        public static Uri GetMappedExternalUrl(string url)
        {
            // UriBuilder throws on a malformed or null url, so callers must pass a parsable
            // address.
            var uri = new UriBuilder(url);

            if (uri.Host.Equals("platform.reader.example", StringComparison.InvariantCultureIgnoreCase))
            {
                uri.Scheme = "https";
            }

            // A stub host or an empty host is sent to the platform host over https with the
            // scheme's default port.
            if (uri.Host == "www.stub.com" || string.IsNullOrEmpty(uri.Host))
            {
                uri.Host = "platform.reader.example";
                uri.Scheme = "https";
                uri.Port = -1;
            }

            // Runs after the host checks, so a alvovex link to any host still ends up as https.
            if (uri.Scheme == "alvovex")
            {
                uri.Scheme = "https";
            }
            return uri.Uri;
        }
    }
}
