/*
 * Reads an error body that may hold a field-to-messages map, error_message or message;
 * NetworkResponse prefers error_message, then message.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AlvoVex.Models.NetworkModels
{
    public class NetworkErrorJsonModel
    {
        [JsonProperty("errors")]
        public Dictionary<string, List<string>> Errors { get; set; }

        [JsonProperty("error_message", Required = Required.Default)]
        public string ErrorMessage { get; set; }

        [JsonProperty("message", Required = Required.Default)]
        public string Message { get; set; }
    }
}
