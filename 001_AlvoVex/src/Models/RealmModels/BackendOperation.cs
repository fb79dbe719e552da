/*
 * Describes one HTTP request as a URL, method, raw body bytes and a header map whose names compare
 * ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace AlvoVex.Models.RealmModels
{
    public class BackendOperation 
    {
        public Uri Url { get; set; }

        public HttpMethod HttpMethod { get; set; }

        public byte[] Body { get; set; }

        /// <summary>
        /// Assigning a new dictionary replaces this case-insensitive one with the caller's
        /// comparer.
        /// </summary>
        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
    }
}
