/*
 * Stores one pending bookmark change for a user and book in Realm, with an action byte and two
 * serialized payloads. The primary key joins the upper-cased email, the book id and the bookmark
 * id with semicolons, so the instance method must run after those three parts are set; it returns
 * the instance for chaining.
 */
using System;
using Realms;

namespace AlvoVex.Models.RealmModels
{
	[Preserve(AllMembers = true)]
	internal class BookmarkRealmModel : RealmObject
	{
		[PrimaryKey]
		[Preserve]
		public string CompositePK { get; set; }

		[Preserve]
		public string UserEmail { get; set; }

		[Preserve]
		public long BookId { get; set; }

		[Preserve]
		public string Id { get; set; }

		[Preserve]
		public byte ActionRaw { get; set; }

		/// <summary>
		/// Not persisted; it casts to and from ActionRaw, the byte Realm actually stores.
		/// </summary>
		[Ignored]
		public DynamicResourceAction Action
		{
			get => (DynamicResourceAction)ActionRaw;
			set => ActionRaw = (byte)value;
		}

		[Preserve]
		public string DataForBackend { get; set; }

		[Preserve]
		public string DataForEreader { get; set; }

		public static string CreateCompositePK(string userEmail, long bookId, string id)
		{
			// For example "me", 7, "x1" gives "ME;7;x1"; a null email leaves the first part empty,
			// giving ";7;x1".
			return $"{userEmail?.ToUpperInvariant()};{bookId};{id}";
		}

		public BookmarkRealmModel CreateCompositePK()
		{
			CompositePK = CreateCompositePK(UserEmail, BookId, Id);

			return this;
		}
	}
}
