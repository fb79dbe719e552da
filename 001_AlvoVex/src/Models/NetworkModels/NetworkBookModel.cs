/*
 * Reads one book entry from the server with Newtonsoft.Json, carrying ownership ids, catalog text
 * and the limits on copying, offline use, printing and samples. Most numeric and date fields are
 * nullable, so an absent or null key stays null instead of becoming zero. DownloadForOffline is
 * the exception: a plain bool that reads false when its key is missing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AlvoVex.Models.NetworkModels
{
	public class NetworkBookModel
	{
		[JsonProperty("user_email")]
		public string UserEmail { get; set; }

		[JsonProperty("book_id")]
		public long? BookId { get; set; }

		[JsonProperty("inventory_item_id")]
		public long? InventoryItemId { get; set; }

		[JsonProperty("platform_id")]
		public long? PlatformId { get; set; }

		[JsonProperty("book_type")]
		public string BookType { get; set; }

		[JsonProperty("expiration_date")]
		public DateTime? ExpirationDate { get; set; }

		[JsonProperty("cover_image")]
		public string CoverImage { get; set; }

		[JsonProperty("title")]
		public string Title { get; set; }

		[JsonProperty("subtitle")]
		public string Subtitle { get; set; }

		[JsonProperty("author")]
		public string Author { get; set; }

		[JsonProperty("description")]
		public string Description { get; set; }

		/// <summary>
		/// Required.Default lets the key be absent or null without a deserialization error, leaving
		/// the id null.
		/// </summary>
		[JsonProperty("platform_owned_book_id", Required = Required.Default)]
		public long? PlatformOwnedBookId { get; set; }

		[JsonProperty("copy_percentage")]
		public double? CopyPercentage { get; set; }

		[JsonProperty("download_for_offline")]
		public bool DownloadForOffline { get; set; }

		[JsonProperty("offline_percent")]
		public double? OfflinePercent { get; set; }

		/// <summary>
		/// Ranges are kept as the raw strings the server sends; nothing here parses them.
		/// </summary>
		[JsonProperty("offline_range")]
		public string OfflineRange { get; set; }

		[JsonProperty("print_allowance_percent")]
		public double? PrintAllowancePercent { get; set; }

		[JsonProperty("print_allowance_range")]
		public string PrintAllowanceRange { get; set; }

		[JsonProperty("sample_percentage")]
		public double? SamplePercentage { get; set; }

		[JsonProperty("sample_page_end")]
		public long? SamplePageEnd { get; set; }

		/// <summary>
		/// A JSON object of string keys to string values; a missing key leaves the dictionary null
		/// rather than empty.
		/// </summary>
		[JsonProperty("isbns")]
		public Dictionary<string, string> ISBNs { get; set; }

		[JsonProperty("org_id")]
		public long? OrgId { get; set; }
	}
}
