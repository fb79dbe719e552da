/*
 * Records one file stored offline for a book, keyed by the book id and path, with a generated
 * local file name, optional expiry and MIME type. CreatePK must run after PlatformOwnedBookId and
 * Path are set, since the key is not kept in sync with them.
 */
using System;
using Realms;

namespace AlvoVex.Models.RealmModels
{
    [Preserve(AllMembers = true)]
    public class OfflineContent : RealmObject
    {
        [PrimaryKey]
        [Preserve]
        public string PK { get; set; }

        [Preserve]
        public long PlatformOwnedBookId { get; set; }

        [Preserve]
        public string Path { get; set; }

        /// <summary>
        /// Each new instance gets a fresh GUID as its file name unless one is assigned.
        /// </summary>
        [Preserve]
        public string FileName { get; set; } = Guid.NewGuid().ToString();

        [Preserve]
        public DateTimeOffset? Expires { get; set; }

        [Preserve]
        public string MimeType { get; set; }


        /// <summary>
        /// For example, 42 and "img/a.png" give "42;img/a.png"; a null path gives "42;".
        /// </summary>
        public static string CreatePK(long platformOwnedBookId, string path) => $"{platformOwnedBookId};{path}";

        public OfflineContent CreatePK()
        {
            PK = CreatePK(PlatformOwnedBookId, Path);
            return this;
        }

        /// <summary>
        /// Converts the RealmObject to a regular type so it can be shared 
        /// to other threads as Realms can't be shared
        /// </summary>
        public OfflineContent ConvertToDtoObject()
        {
            // All six persisted properties are copied, so the GUID generated by the initializer is
            // overwritten with the source's FileName.
            return new OfflineContent
            {
                FileName = FileName,
                Expires = Expires,
                PlatformOwnedBookId = PlatformOwnedBookId,
                MimeType = MimeType,
                Path = Path,
                PK = PK
            };
        }

        [Preserve]
        public OfflineContent()
        {
        }
    }
}
