/*
 * Converts a WebView resource request and its body text into a BackendOperation, passing both the
 * request URL and any Referer header through GetMappedExternalUrl.
 */
using Android.Webkit;
using AlvoVex.Extensions;
using AlvoVex.Models.RealmModels;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace AlvoVex.Droid.Extensions
{
    public static class NetworkExtension 
    {
        public static BackendOperation ToBackendOperation(this IWebResourceRequest request, string body)
        {
            // The headers are copied into a new dictionary, so the removals and rewrites below
            // leave the request's own map untouched.
            var headers = request.RequestHeaders != null ? new Dictionary<string, string>(request.RequestHeaders) : new Dictionary<string, string>();
            // Without these cache validators the server cannot answer with a not-modified status.
            headers.Remove("ETag");
            headers.Remove("If-Modified-Since");
            headers.Remove("If-None-Match");
            if (headers.ContainsKey("Referer"))
            {
                headers["Referer"] = headers["Referer"].GetMappedExternalUrl().AbsoluteUri;
            }
            // A null body stays null rather than becoming an empty array; any other text is
            // encoded as UTF-8.
            var bodyByteArray = body != null ? Encoding.UTF8.GetBytes(body) : null;

            return new BackendOperation
            {
                Url = request.Url.ToString().GetMappedExternalUrl(),
                HttpMethod = new HttpMethod(request.Method),
                Body = bodyByteArray,
                Headers = headers,
            };
        }
    }
}
