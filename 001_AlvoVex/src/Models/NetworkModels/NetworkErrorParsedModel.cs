/*
 * Reads a JSON:API-style error list in which each entry has a status string, a detail code and an
 * optional source pointer.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AlvoVex.Models.NetworkModels
{
    public class NetworkErrorParsedModel
    {
        [JsonProperty("errors")]
        public List<Error> Errors { get; set; }

        public class Error
        {
            /// <summary>
            /// Matched case-insensitively by NetworkResponse.IsErrorDetailOccured; a null detail
            /// sends that method to its catch, so it returns false.
            /// </summary>
            [JsonProperty("detail", Required = Required.Default)]
            public string Detail { get; set; }

            [JsonProperty("source", Required = Required.Default)]
            public SourceDetails Source { get; set; }

            [JsonProperty("status")]
            public string Status { get; set; }

            public class SourceDetails
            {
                [JsonProperty("pointer", Required = Required.Default)]
                public string Pointer { get; set; }
            }
        }

    }
}
