/*
 * Keeps an in-memory map from book id to the keys of its offline files, and serves those files for
 * web requests. At construction and on Reinitialize, the map is loaded from Realm with the
 * downloaded books of the email saved by ILoginService. GetContent(bookId, url) picks which key
 * form matches the URL. It then reads metadata through GetByKey and the file bytes from the app's
 * local data folder. Add, Delete and Reinitialize all take one static lock.
 */
using AlvoVex.Infrastructure;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;
using static AlvoVex.Services.Implementations.LoginService;

namespace AlvoVex.Services.Implementations
{
    public class ResponseOfflineContent
    {
        public OfflineContent Metadata { get; set; }

        public Stream StreamContent { get; set; }

        /// <summary>
        /// True when either part is missing, for example when metadata was found but reading the
        /// file failed.
        /// </summary>
        public bool IsEmpty()
        {
            return Metadata == null || StreamContent == null;
        }
    }

    public class OfflineService : IOfflineService
    {
        /// <summary>
        /// Keys are paths or absolute URIs; Add does not check for repeats, so a list may hold the
        /// same key twice.
        /// </summary>
        private Dictionary<long, List<string>> _offlineKeys = new Dictionary<long, List<string>>();
        /// <summary>
        /// Static, so every OfflineService instance shares this lock even though each instance has
        /// its own dictionary.
        /// </summary>
        private static readonly object lockObject = new object();

#pragma warning disable CA1802 // Use Literals Where Appropriate
        /// <summary>
        /// Group 2 is the rest of the path after the book number and an optional second number:
        /// "/rscontent/epub/12/34/OEBPS/ch1.xhtml" gives "OEBPS/ch1.xhtml", and
        /// "/rscontent/epub/12/ch1.xhtml" gives "ch1.xhtml".
        /// </summary>
        Regex subresourcePathRegex = new Regex(@"/rscontent/epub/\d+/(\d+/)?(.*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
#pragma warning restore CA1802 // Use Literals Where Appropriate

        private string userEmail;

        /// <summary>
        /// Construction resolves ILoginService from AppContainer through Initialize, so that
        /// service has to be registered first.
        /// </summary>
        public OfflineService()
        {
            Initialize();
        }

        public void Reinitialize()
        {
            // Clears and reloads under the lock that Add and Delete use.
            lock (lockObject)
            {
                _offlineKeys.Clear();
                // Initialize calls Add, which takes this same lock again; C# locks are reentrant,
                // so this thread does not block on itself.
                Initialize();
            }
        }

        public void Add(string key, long bookId)
        {
            lock (lockObject)
            {
                if (!_offlineKeys.ContainsKey(bookId))
                {
                    _offlineKeys.Add(bookId, new List<string>());
                }

                _offlineKeys[bookId].Add(key);
            }
        }

        public void Delete(long bookId)
        {
            lock (lockObject)
            {
                _offlineKeys.Remove(bookId);
            }
        }

        private string TryGetOfflineSubresourcePath(Uri url)
        {
            // Returns null when nothing matches or when the captured remainder is blank.
            return subresourcePathRegex.Matches(url.AbsolutePath)
                .FirstOrDefault(match => match.Success && match.Groups.Count == 3 && !string.IsNullOrWhiteSpace(match.Groups[2].Value))?.Groups[2].Value;
        }

        public bool IsBookDownloaded(long bookId)
        {
            // True once any key was added for the book, until Delete removes the whole entry.
            return _offlineKeys.ContainsKey(bookId);
        }

        public async Task<ResponseOfflineContent> GetContent(long bookId, Uri url)
        {
            ResponseOfflineContent result = new ResponseOfflineContent();

            // Books with no keys, and URLs that match no stored key, return an empty result whose
            // IsEmpty is true.
            if (_offlineKeys.ContainsKey(bookId))
            {
                if (url.Host.Equals(Settings.PLATFORM_HOST, StringComparison.InvariantCultureIgnoreCase)) //encrypted pdf path uses 2 paths
                {
                    // Both key forms map the offline route back to the online one, so
                    // "/rsspineitemoffline/7" is looked up as "/rsspineitem/7"; the path-and-query
                    // form is tried before the absolute URI.
                    var path = url.PathAndQuery.Replace("/rsspineitemoffline/", "/rsspineitem/");
                    var absoluteUri = url.AbsoluteUri.Replace("/rsspineitemoffline/", "/rsspineitem/");

                    if (_offlineKeys[bookId].Contains(path))
                    {
                        result.Metadata = GetByKey(bookId, path);
                        result.StreamContent = await GetContent(bookId, path);
                    }
                    else if (_offlineKeys[bookId].Contains(absoluteUri))
                    {
                        result.Metadata = GetByKey(bookId, absoluteUri);
                        result.StreamContent = await GetContent(bookId, absoluteUri);
                    }
                    else if (url.AbsolutePath.StartsWith("/rscontent/epub/", StringComparison.InvariantCultureIgnoreCase))
                    {
                        //Epub TOC uses subresource paths.

                        var subresoucePath = TryGetOfflineSubresourcePath(url);
                        if (subresoucePath != null)
                        {
                            // This subresource key is not checked against the key list; if Realm
                            // has no record for it, metadata and stream both stay null.
                            result.Metadata = GetByKey(bookId, subresoucePath);
                            result.StreamContent = await GetContent(bookId, subresoucePath);
                        }
                    }
                }
                else if (_offlineKeys[bookId].Contains(url.AbsoluteUri))
                {
                    result.Metadata = GetByKey(bookId, url.AbsoluteUri);
                    result.StreamContent = await GetContent(bookId, url.AbsoluteUri);
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the whole file into memory so the file handle can be closed before the stream is
        /// returned; failures are tracked and give null, even after a partial copy.
        /// </summary>
        public async Task<Stream> GetContent(long bookId, string key)
        {
            Stream contentStream = null;

            var content = GetByKey(bookId, key);
            if (content != null)
            {
                // The folder comes from the stored record's PlatformOwnedBookId, not from the
                // bookId argument.
                var path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    content.PlatformOwnedBookId.ToString(), content.FileName);

                try
                {
                    using var fileStream = File.OpenRead(path);
                    contentStream = new MemoryStream();

                    await fileStream.CopyToAsync(contentStream);
                    contentStream.Seek(0, SeekOrigin.Begin);
                }
                catch (Exception ex)
                {
                    contentStream = null;
                    Xamarin.Forms.DependencyService.Resolve<IErrorTrackerService>()?.TrackError(ex, new System.Collections.Generic.Dictionary<AlvoVex.Models.Infrastructure.CrashProperty, object>
                    {
                        { AlvoVex.Models.Infrastructure.CrashProperty.PlatformOwnedBookId, bookId.ToString() },
                        { AlvoVex.Models.Infrastructure.CrashProperty.Path, key }
                    });
                }
            }

            return contentStream;
        }

        private OfflineContent GetByKey(long platformOwnedBookId, string key)
        {
            // The record is converted before the Realm service is disposed at the end of the using
            // block; a missing key gives null.
            using (var service = new RealmService<OfflineContent>())
            {
                var existedContent = service.Find(OfflineContent.CreatePK(platformOwnedBookId, key));
                return existedContent?.ConvertToDtoObject();
            }
        }

        private void Initialize()
        {
            userEmail = AppContainer.Resolve<ILoginService>().GetSavedAuthenticationModel().Email;

            using (var service = new RealmService<BookRealmModel>())
            {
                var allBooks = service.GetAll();

                // Only books saved for the current email and in the Downloaded state contribute
                // keys.
                var booksForUser = allBooks.Where(b => b.UserEmail == userEmail && b.BookState == BookState.Downloaded);

                foreach (var book in booksForUser)
                {
                    foreach (var item in book.OfflineContent)
                    {
                        Add(item.Path, book.PlatformOwnedBookId);
                    }
                }
            }
        }
    }
}
