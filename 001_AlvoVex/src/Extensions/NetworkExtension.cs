using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;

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

        public static Uri GetMappedExternalUrl(this string url)
        {
            // UriBuilder throws on a malformed or null url, so callers must pass a parsable
            // address.
            var uri = new UriBuilder(url);

            // The platform host is reached at the platform address's scheme and port, so a plain
            // http address does not keep port 80 under https.
            if (uri.Host.Equals(Settings.PLATFORM_HOST, StringComparison.InvariantCultureIgnoreCase))
            {
                uri.Scheme = Settings.PLATFORM_URL_SCHEME;
                uri.Port = Settings.PLATFORM_CUSTOM_PORT;
            }

            // A stub host or an empty host is sent to the platform address: its host, scheme and
            // port.
            if (uri.Host == "www.stub.com" || string.IsNullOrEmpty(uri.Host))
            {
                uri.Host = Settings.PLATFORM_HOST;
                uri.Scheme = Settings.PLATFORM_URL_SCHEME;
                uri.Port = Settings.PLATFORM_CUSTOM_PORT;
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
