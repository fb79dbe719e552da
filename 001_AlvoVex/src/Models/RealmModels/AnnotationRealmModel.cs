/*
 * Stores one annotation record per user, book and id in a Realm database, keyed by a single string
 * built from those three values. The enum-typed Action is not persisted itself; it reads and
 * writes the byte in ActionRaw, which is stored. CreateCompositePK must run after UserEmail,
 * BookId and Id are set, because the key is not updated when they change.
 */
using System;
using Realms;

namespace AlvoVex.Models.RealmModels
{
    [Preserve(AllMembers = true)]
    public class AnnotationRealmModel : RealmObject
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

        [Ignored]
        public DynamicResourceAction Action { get => (DynamicResourceAction)ActionRaw; set => ActionRaw = (byte)value; }

        [Preserve]
        public string DataForBackend { get; set; }

        [Preserve]
        public string DataForEreader { get; set; }

        public static string CreateCompositePK(string userEmail, long bookId, string id) => $"{userEmail?.ToUpperInvariant()};{bookId};{id}";

        /// <summary>
        /// Returns the same instance so key creation can be chained onto construction.
        /// </summary>
        public AnnotationRealmModel CreateCompositePK()
        {
            CompositePK = CreateCompositePK(UserEmail, BookId, Id);
            return this;
        }

        [Preserve]
        public AnnotationRealmModel()
        {
        }
    }
}
