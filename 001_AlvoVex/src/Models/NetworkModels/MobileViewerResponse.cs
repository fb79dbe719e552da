/*
 * Maps the reader-session reply; offline_session_valid is nullable, so an absent key stays null
 * rather than false.
 */
using Newtonsoft.Json;

namespace AlvoVex.Models.NetworkModels
{
	public class MobileViewerResponse
	{
		[JsonProperty("reader_url")]
		public string ReaderUrl { get; set; }

		[JsonProperty("session_id")]
		public string SessionId { get; set; }

		[JsonProperty("csrf_token")]
		public string CsrfToken { get; set; }

		[JsonProperty("offline_session_valid")]
		public bool? IsValidOfflineSession { get; set; }

		[JsonProperty("epub_id")]
		public long EpubId { get; set; }
	}
}
