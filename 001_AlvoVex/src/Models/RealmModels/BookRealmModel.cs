/*
 * Stores one user's copy of a book in a Realm database, with catalogue text, offline-download
 * progress, print and sample allowances, and reader state. Each record's primary key is built from
 * the user's email and the platform-owned book id, so CreateCompositePK() has to run once those
 * two values are set. ConvertToDtoObject copies a record into a new, unmanaged instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Realms;

namespace AlvoVex.Models.RealmModels
{
    /// <summary>
    /// Preserve keeps these members from being removed by the linker, because Realm reaches them
    /// only through reflection.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class BookRealmModel : RealmObject
    {
        #region Fields

        /// <summary>
        /// The primary key is not filled in automatically; it stays null until the instance method
        /// CreateCompositePK() is called.
        /// </summary>
        [PrimaryKey]
        [Preserve]
        public string CompositePK { get; set; }

        [Preserve]
        public string UserEmail { get; set; }

        [Preserve]
        public long BookId { get; set; }

        [Preserve]
        public long? InventoryItemId { get; set; }

        [Preserve]
        public long? PlatformId { get; set; }

        [Preserve]
        public string BookType { get; set; }

        [Preserve]
        public DateTimeOffset? ExpirationDate { get; set; }

        [Preserve]
        public string CoverImageUrl { get; set; }

        [Preserve]
        public string Title { get; set; }

        [Preserve]
        public string Subtitle { get; set; }

        [Preserve]
        public string Author { get; set; }

        [Preserve]
        public string Description { get; set; }

        [Preserve]
        public long PlatformOwnedBookId { get; set; }

        [Preserve]
        public double? CopyPercentage { get; set; }

        [Preserve]
        public bool DownloadForOffline { get; set; }

        [Preserve]
        public double? OfflinePercent { get; set; }

        [Preserve]
        public string OfflineRange { get; set; }

        [Preserve]
        public double? PrintAllowancePercent { get; set; }

        [Preserve]
        public string PrintAllowanceRange { get; set; }

        public static string CreateCompositePK(string userEmail, long bookId)
        {
            return userEmail + bookId.ToString();
        }

        public BookRealmModel CreateCompositePK()
        {
            // This uses PlatformOwnedBookId, not BookId, and returns the same instance so the call
            // can be chained while building a record.
            this.CompositePK = CreateCompositePK(this.UserEmail, this.PlatformOwnedBookId);
            return this;
        }

        [Preserve]
        public double? SamplePercentage { get; set; }

        [Preserve]
        public long? SamplePageEnd { get; set; }

        [Preserve]
        public RealmDictionaryStringString RealmISBNs { get; set; }

        /// <summary>
        /// This is null when RealmISBNs is null, and a new dictionary built on each read otherwise.
        /// </summary>
        public Dictionary<string, string> ISBNs => RealmISBNs?.ToDictionary();

        [Preserve]
        public long? OrgId { get; set; }

        [Preserve]
        public long? EpubId { get; set; }

        /// <summary>
        /// The list has only a getter, which Realm treats as a managed collection;
        /// ConvertToDtoObject does not copy it.
        /// </summary>
        [Preserve]
        public IList<OfflineContent> OfflineContent { get; }

        [Preserve]
        public long OfflineSessionId { get; set; }

        [Preserve]
        public string ReaderUrl { get; set; }

        /// <summary>
        /// This has a custom getter and setter, so Realm stores only BookStateId; BookState casts
        /// that int to and from the enum.
        /// </summary>
        public BookState BookState { get => (BookState)this.BookStateId; set => this.BookStateId = (int)value; }

        [Preserve]
        public int BookStateId { get; set; }

        [Preserve]
        public string OfflineUrlsJSON { get; set; }

        [Preserve]
        public string LastUrlDownloaded { get; set; }
        #endregion

        #region Methods

        public BookRealmModel ConvertToDtoObject()
        {
            // An object created with new is not attached to any Realm, so the copy can be used
            // apart from the database. ISBNs are placed in a new dictionary instance instead of
            // sharing the source's. BookState and BookStateId are both assigned, and the later
            // BookStateId assignment sets the same value.
            return new BookRealmModel
            {
                CompositePK = this.CompositePK,
                Author = this.Author,
                BookId = this.BookId,
                BookType = this.BookType,
                CoverImageUrl = this.CoverImageUrl,
                Description = this.Description,
                DownloadForOffline = this.DownloadForOffline,
                ExpirationDate = this.ExpirationDate,
                InventoryItemId = this.InventoryItemId,
                PlatformId = this.PlatformId,
                PlatformOwnedBookId = this.PlatformOwnedBookId,
                Subtitle = this.Subtitle,
                Title = this.Title,
                UserEmail = this.UserEmail,
                BookState = this.BookState,
                OfflineUrlsJSON = this.OfflineUrlsJSON,
                LastUrlDownloaded = this.LastUrlDownloaded,
                OfflineSessionId = this.OfflineSessionId,
                RealmISBNs = this.RealmISBNs != null ? new RealmDictionaryStringString(this.RealmISBNs) : null,
                OrgId = this.OrgId,
                EpubId = this.EpubId,
                ReaderUrl = this.ReaderUrl,
                BookStateId = this.BookStateId,
                CopyPercentage = this.CopyPercentage,
                OfflinePercent = this.OfflinePercent,
                OfflineRange = this.OfflineRange,
                PrintAllowancePercent = this.PrintAllowancePercent,
                PrintAllowanceRange = this.PrintAllowanceRange,
                SamplePageEnd = this.SamplePageEnd,
                SamplePercentage = this.SamplePercentage
            };
        }

        #endregion
    }
}
