/*
 * Maps a history entry's JSON id and last_modified; a missing time stays DateTime.MinValue.
 */
using System;
using Newtonsoft.Json;

namespace AlvoVex.Models.RealmModels
{
	internal class LocationHistoryRecord
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("last_modified")]
		public DateTime LastModified { get; set; }
	}
}
