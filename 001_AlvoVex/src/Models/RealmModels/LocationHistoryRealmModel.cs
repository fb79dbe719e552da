/*
 * Stores one pending reading-location change for a user and book in Realm, with an action byte and
 * separate payloads for the backend and the e-reader. The key is built from email, book id and
 * record id, so set those three before calling the instance method, which returns the same object.
 */
using System;
using Realms;

namespace AlvoVex.Models.RealmModels
{
	[Preserve(AllMembers = true)]
	internal class LocationHistoryRealmModel : RealmObject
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
		/// Realm skips this property; reads and writes go through the stored ActionRaw byte by
		/// plain casts.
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
			// Upper-casing the email makes "Me" and "ME" share a key: "Me", 3, "a" gives "ME;3;a".
			return $"{userEmail?.ToUpperInvariant()};{bookId};{id}";
		}

		public LocationHistoryRealmModel CreateCompositePK()
		{
			CompositePK = CreateCompositePK(UserEmail, BookId, Id);

			return this;
		}
	}
}
