/*
 * JSON shapes for offline reading data. OfflineUrls mirrors a data/attributes envelope whose
 * attributes list the offline URLs, each with an optional expiry and epub id plus subresource and
 * external flags. OfflineResponse holds a URL list, session and epub ids and a reader URL.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AlvoVex.Models.NetworkModels
{
    public class OfflineResponse
    {
        /// <summary>
        /// OfflineResponse carries no JsonProperty names, so its properties bind by Json.NET's
        /// default name matching.
        /// </summary>
        public List<OfflineUrl> OfflineUrls { get; set; }
        public long OfflineSessionId { get; set; }
        public long EpubId { get; set; }
        public string ReaderUrl { get; set; }

        
    }
    public class OfflineUrls
    {
        [JsonProperty("data")]
        public Data Data { get; set; }
    }

    public class Data
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("attributes")]
        public Attributes Attributes { get; set; }
    }

    public class Attributes
    {
        [JsonProperty("offline_urls")]
        public List<OfflineUrl> OfflineUrls { get; set; }
    }

    public class OfflineUrl
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("is_subresource")]
        public bool IsSubresource { get; set; }

        /// <summary>
        /// Nullable, so a missing or null expires value deserializes to null rather than a default
        /// date.
        /// </summary>
        [JsonProperty("expires")]
        public System.DateTime? Expires { get; set; }

        [JsonProperty("is_external")]
        public bool IsExternal { get; set; }

        /// <summary>
        /// Nullable, so URLs without an epub id read as null instead of zero.
        /// </summary>
        [JsonProperty("epub_id")]
        public long? EpubId { get; set; }
    }
}
