/*
 * Holds the app's Realm database configuration and the schema migration that runs when an older
 * database file is opened. Configuration pairs schema version 4 with MigrationCallback. Realm
 * calls the callback with the file's old version, and the callback runs each upgrade step newer
 * than that version, so a version-1 file gets the book-state step and then MigrateToVersionFour.
 * MigrateToVersionFour rebuilds books, offline content, annotations, bookmarks and location
 * history under composite keys. It also saves offline content bytes through IResourceService and
 * rewrites the last-read book id kept in preferences. BytesToString formats a byte count with a
 * unit.
 */
using Autofac;


using AlvoVex.Services.Interfaces;
using Realms;
using AlvoVex.Models.RealmModels;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using AlvoVex.Infrastructure;
using System.Diagnostics;
using Xamarin.Essentials.Interfaces;

namespace AlvoVex.Services.Implementations
{
    public static class RealmHelper
    {
        /// <summary>
        /// Realm compares this with the version stored in the file, and a higher value here is what
        /// makes MigrationCallback run on the next open.
        /// </summary>
        const ulong SchemaVersion = 4;
        static string[] sizes = { "B", "KB", "MB", "GB" };

        static DateTime lastCompacted;
        static readonly TimeSpan compactInterval = TimeSpan.FromHours(24);
        const ulong totalVsUsedBytesDelta = 1_000_000;

        /// <summary>
        /// Uses integer division by 1024 until the value is under 1024 or the unit reaches GB, so
        /// fractions are dropped. For example, 1,572,864 bytes becomes 1536 and then 1, giving "1
        /// MB", and anything at or above 1024 GB still prints in GB.
        /// </summary>
        static string BytesToString(ulong byteCount)
        {
            int i = 0;
            while (byteCount >= 1024 && i < sizes.Length - 1)
            {
                byteCount /= 1024;
                i++;
            }
            return string.Format("{0:0.##} {1}", byteCount, sizes[i]);
        }

        /// <summary>
        /// This is settable, so another configuration can replace the default that ties schema
        /// version 4 to the migration below.
        /// </summary>
        public static RealmConfigurationBase Configuration { get; set; } = new RealmConfiguration { SchemaVersion = SchemaVersion, MigrationCallback = MigrationCallback };
        

        // Cache DownloadForOffline flag to BookState
        static void MigrationCallback(Migration migration, ulong oldSchemaVersion)
        {

            // Old and new books are paired by position, so this relies on both collections listing
            // books in the same order. The old realm is read by class name through the dynamic API
            // so that fields such as IsDownloaded and DownloadForOffline can still be read.
            if (oldSchemaVersion < 2)
            {
                var books = migration.NewRealm.All<BookRealmModel>();
                var oldBooks = migration.OldRealm.All("BookRealmModel");

                for (int i = 0; i < books.Count(); i++)
                {
                    var oldBook = oldBooks.ElementAt(i);
                    var newBook = books.ElementAt(i);

                    // Downloaded and offline gives Downloaded. Not offline gives NotDownloaded.
                    // Offline but not downloaded keeps the default state.
                    newBook.BookState = oldBook.IsDownloaded ? BookState.Downloaded : default(BookState);
                    newBook.BookState = oldBook.DownloadForOffline ? newBook.BookState : BookState.NotDownloaded;
                }
            }

            // When upgrading from below 2, this runs after the book-state step, so both steps
            // apply in order.
            if (oldSchemaVersion < 4)
            {
                MigrateToVersionFour(migration);
            }
        }

        static void MigrateToVersionFour(Migration migration) {
            var newBooks = migration.NewRealm.All<BookRealmModel>();
            var oldBooks = migration.OldRealm.All("BookRealmModel");
            var oldAnns = migration.OldRealm.All("AnnotationRealmModel");
            var oldBookmarks = migration.OldRealm.All("BookmarkRealmModel");
            var oldLocs = migration.OldRealm.All("LocationHistoryRealmModel");
            
            // Old CPK types
            migration.NewRealm.RemoveAll<OfflineContent>();
            // All rows of these child types are cleared and then recreated below only for items
            // tied to a book in the old realm. Any item whose BookId matches no book is not
            // carried over.
            migration.NewRealm.RemoveAll<AnnotationRealmModel>();
            migration.NewRealm.RemoveAll<BookmarkRealmModel>();
            migration.NewRealm.RemoveAll<LocationHistoryRealmModel>();

            var tempBooks = new List<BookRealmModel>();

            for(int i = 0; i < oldBooks.Count(); i++) {

                // Books are paired by index again. The converted book is held in tempBooks and
                // written only after all existing book rows are removed further down.
                var newBook = newBooks.ElementAt(i).ConvertToDtoObject().CreateCompositePK();
                tempBooks.Add(newBook);

                // Process OfflineContent
                // Add only valid, unique CPK OfflineContent - any dupes lost at this point
                var oldBook = oldBooks.ElementAt(i);
                var offlineContentSet = oldBook.OfflineContent;
                int offlineContentCount = offlineContentSet.Count;
                // The capacity is preset to the item count, and the set holds the keys already
                // kept for this book.
                var uniqueOfflineContentPKSet = new HashSet<string>(offlineContentCount);
                
                for(int j = 0; j < offlineContentSet.Count; j++) {
                    var oldOfflineContent = offlineContentSet[j];
                    var newOfflineContent = new OfflineContent();
                    
                    newOfflineContent.Expires = oldOfflineContent.Expires;
                    newOfflineContent.MimeType = oldOfflineContent.MimeType;
                    newOfflineContent.Path = oldOfflineContent.Path;
                    newOfflineContent.PlatformOwnedBookId = newBook.PlatformOwnedBookId;
                    
                    var cpkOfflineContent = newOfflineContent.CreatePK();            
                    // Add returns false for a key already seen, so the first item with each key
                    // wins and later duplicates are neither saved nor linked. For example, three
                    // old items where two produce the same PK leave two entries.
                    if(uniqueOfflineContentPKSet.Add(cpkOfflineContent.PK)) {
                        var content = oldOfflineContent.Content as byte[];
                        var stream = new MemoryStream(content);
                        // The raw bytes are passed to IResourceService as a stream before the
                        // entry is linked to the book.
                        AppContainer.Resolve<IResourceService>().SaveOfflineContent(cpkOfflineContent, stream);
                        
                        newBook.OfflineContent.Add(cpkOfflineContent);
                    }  
                }
                
                // Process Annotations
                var userAnnotations = oldAnns.AsEnumerable().Where(a => a.BookId == newBook.BookId);
                // Old annotations are matched on the book's previous BookId, and the copies are
                // stored under PlatformOwnedBookId, so child records point at the new id format.
                for(int j = 0; j < userAnnotations.Count(); j++) {
                    var annotation = userAnnotations.ElementAt(j);

                    var ann = new AnnotationRealmModel();
                    ann.UserEmail = annotation.UserEmail;
                    ann.BookId = newBook.PlatformOwnedBookId;
                    // ActionRaw comes from the dynamic old object, so it is cast to byte for the
                    // new field.
                    ann.ActionRaw = (byte)annotation.ActionRaw;
                    ann.DataForBackend = annotation.DataForBackend;
                    ann.DataForEreader = annotation.DataForEreader;
                    ann.Id = annotation.Id;

                    var cpkAnn = ann.CreateCompositePK();
                    migration.NewRealm.Add(cpkAnn);
                }

                // Process Bookmarks
                var userBookmarks = oldBookmarks.AsEnumerable().Where(a => a.BookId == newBook.BookId);
                // Bookmarks get the same copy-and-rekey step as annotations.
                for(int j = 0; j < userBookmarks.Count(); j++) {
                    var bookmark = userBookmarks.ElementAt(j);

                    var boo = new BookmarkRealmModel();
                    boo.UserEmail = bookmark.UserEmail;
                    boo.BookId = newBook.PlatformOwnedBookId;
                    boo.ActionRaw = (byte)bookmark.ActionRaw;
                    boo.DataForBackend = bookmark.DataForBackend;
                    boo.DataForEreader = bookmark.DataForEreader;
                    boo.Id = bookmark.Id;

                    var cpkBoo = boo.CreateCompositePK();
                    migration.NewRealm.Add(cpkBoo);
                }
                
                // Process LocationHistory
                var userLocations = oldLocs.AsEnumerable().Where(a => a.BookId == newBook.BookId);
                // Location history entries get the same copy-and-rekey step.
                for(int j = 0; j < userLocations.Count(); j++) {
                    var location = userLocations.ElementAt(j);

                    var loc = new LocationHistoryRealmModel();
                    loc.UserEmail = location.UserEmail;
                    loc.BookId = newBook.PlatformOwnedBookId;
                    loc.ActionRaw = (byte)location.ActionRaw;
                    loc.DataForBackend = location.DataForBackend;
                    loc.DataForEreader = location.DataForEreader;
                    loc.Id = location.Id;

                    var cpkLoc = loc.CreateCompositePK();
                    migration.NewRealm.Add(cpkLoc);
                }
            }

            // Clean up the rest
            migration.NewRealm.RemoveAll<BookRealmModel>();

            // Write the Books last
            foreach (var book in tempBooks) {
                // Books are added after the RemoveAll call, so the rebuilt books do not sit beside
                // the old rows.
                migration.NewRealm.Add(book);
            }
            
            // Update the StorageService data with the new BookId format
            // Note that only the most recently-read Book was tracked by this service - no need to migrate historical data
            var recentReadBookId = DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.LastReadingBookIdKey, -1L);
            // Only positive stored ids are remapped, so the -1 default or any value of zero or
            // below leaves the preference untouched.
            if (recentReadBookId > 0) {
                // This runs after the books are re-added, so the lookup by old BookId finds the
                // rebuilt book.
                var newRecentlyReadBook = migration.NewRealm.All<BookRealmModel>().FirstOrDefault(b => b.BookId == recentReadBookId);
                if (newRecentlyReadBook != default(BookRealmModel)) {
                    DependencyService.Resolve<IPreferences>().Set(PreferencesConstants.LastReadingBookIdKey, newRecentlyReadBook.PlatformOwnedBookId);
                }
                else {
                    // A stored id with no matching book is reset to -1, the same value the Get
                    // call returns when nothing is stored.
                    DependencyService.Resolve<IPreferences>().Set(PreferencesConstants.LastReadingBookIdKey, -1L);
                }
            }
        }
    }
}
