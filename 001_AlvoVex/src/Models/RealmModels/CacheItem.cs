/*
 * Caches a keyed string value and its MIME type per user and book in Realm, under a composite
 * primary key.
 */
using Realms;

namespace AlvoVex.Models.RealmModels
{
	[Preserve(AllMembers = true)]
	public class CacheItem : RealmObject
	{
		[PrimaryKey]
		[Preserve]
		public string CompositePK { get; set; }

		[Preserve]
		public string Key { get; set; }

		[Preserve]
		public string Value { get; set; }

		[Preserve]
		public string MimeType { get; set; }

		[Preserve]
		public long BookId { get; set; }

		[Preserve]
		public string UserEmail { get; set; }

		public void SetCompositePK()
		{
			CompositePK = CreateCompositePK(Key, UserEmail, BookId);
		}

		public static string CreateCompositePK(string key, string userEmail, long bookId)
		{
			// No separator and no case folding, unlike the bookmark key: "k", "u", 12 gives
			// "ku12".
			return key + userEmail + bookId;
		}
	}
}
