/*
 * Keeps the signed-in user's book list in a local Realm store in step with the server's
 * subscription list, and opens books online or offline. GetSubscriptions reads the stored books
 * for the saved login email. When the network is reachable, it maps the server response to Realm
 * models, refreshes books found in both lists, deletes books the server no longer returns
 * (removing their downloaded content), inserts the new ones, and reads the store again.
 * OpenBookOnline fetches a viewer model and stores its EpubId on the persisted book.
 * OpenBookOffline builds a viewer model from stored content and, when online, takes session values
 * from OpenBookOnline. Each database step opens and disposes its own RealmService, and both open
 * methods set the static BackendOperationService.IsOnlineReading flag.
 */
using AlvoVex.Infrastructure;
using AlvoVex.Models.Exceptions;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace AlvoVex.Services.Implementations
{
    public class BookService : IBookService
    {
        /// <summary>
        /// These collaborators are set only in the constructor and are not reassigned anywhere in
        /// this class.
        /// </summary>
        private IShelfNetworkService _shelfNetworkService;
        private IContentNetworkService _contentNetworkService;
        private ILoginService _loginService;
        private IBookDownloadService _bookDownloadService;
        private IPerformanceMonitoringService _performanceMonitoringService;
        private INetworkAccessService _networkAccessService;
        private IOfflineService _offlineService;
        private IErrorTrackerService _errorTrackerService;

        /// <summary>
        /// Every dependency is checked, so a constructed instance holds all eight collaborators and
        /// a null argument fails immediately with ArgumentNullException.
        /// </summary>
        public BookService(ILoginService loginService, IBookDownloadService bookDownloadService, IShelfNetworkService shelfNetworkService, IContentNetworkService contentNetworkService, IPerformanceMonitoringService performanceMonitoringService, INetworkAccessService networkAccessService, IOfflineService offlineService, IErrorTrackerService errorTrackerService)
        {
            _shelfNetworkService = shelfNetworkService ?? throw new ArgumentNullException(nameof(shelfNetworkService));
            _contentNetworkService = contentNetworkService ?? throw new ArgumentNullException(nameof(contentNetworkService));
            _loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));
            _bookDownloadService = bookDownloadService ?? throw new ArgumentNullException(nameof(bookDownloadService));
            _performanceMonitoringService = performanceMonitoringService ?? throw new ArgumentNullException(nameof(performanceMonitoringService));
            _networkAccessService = networkAccessService ?? throw new ArgumentNullException(nameof(networkAccessService));
            _offlineService = offlineService ?? throw new ArgumentNullException(nameof(offlineService));
            _errorTrackerService = errorTrackerService ?? throw new ArgumentNullException(nameof(errorTrackerService));
        }

        /// <summary>
        /// If the network is unreachable or the response reports an error, the method returns the
        /// list read from the store before any sync, so callers still get the locally known shelf.
        /// </summary>
        public async Task<List<BookRealmModel>> GetSubscriptions()
        {
            var authModel = _loginService.GetSavedAuthenticationModel();

            using (var offlineContentRealmService = new RealmService<OfflineContent>())
            {
                offlineContentRealmService.Count();
            }

            // These are DTOs from ConvertToDtoObject. The diff helpers below match them against
            // server books only by CompositePK.
            var savedBooks = GetRealmBooksFromDatabase(authModel.Email);

            if (_networkAccessService.IsNetworkAccessible())
            {
                var subscriptionModelResponse = await _shelfNetworkService.GetSubscriptions();
                if (!subscriptionModelResponse.IsErrorOccured())
                {
                    var newBooks = MapBooksToRealm(subscriptionModelResponse.Content, authModel.Email);

                    // Refreshing comes before the add and delete lists are computed. Deletions run
                    // before the upsert, and UpdateBooks receives only books whose key is not yet
                    // stored.
                    UpdateBooksPropertiesForExistingInBothLists(savedBooks, newBooks);

                    var booksToAdd = GetNeedToAddBooksList(savedBooks, newBooks);
                    var booksToDelete = GetNeedToDeleteBooksList(savedBooks, newBooks);

                    DeleteBooks(booksToDelete);
                    UpdateBooks(booksToAdd);

                    // The store is read again because savedBooks still holds the values from
                    // before the refresh, deletions and inserts.
                    savedBooks = GetRealmBooksFromDatabase(authModel.Email);
                }
            }

            return savedBooks.ToList();
        }

        /// <summary>
        /// The online-reading flag is set before the request, whatever the outcome. On success, the
        /// returned model is tied to the passed book, and the server's EpubId is written to the
        /// stored record found by CompositePK. On error, Content is replaced with an empty
        /// MobileViewerModel, so callers can read Content without a null check.
        /// </summary>
        public async Task<NetworkResponse<MobileViewerModel>> OpenBookOnline(BookRealmModel book, bool tracePerformance)
        {
            BackendOperationService.IsOnlineReading = true;

            var mobileViewerModelResponse = await _contentNetworkService.GetMobileViewerModel(book.PlatformOwnedBookId, tracePerformance);
            if (!mobileViewerModelResponse.IsErrorOccured())
            {
                mobileViewerModelResponse.Content.PlatformOwnedBookId = book.PlatformOwnedBookId;
                mobileViewerModelResponse.Content.BookModel = book;

                using (RealmService<BookRealmModel> realmService = new RealmService<BookRealmModel>())
                {
                    var bookPersisted = realmService.Find(book.CompositePK);
                    realmService.UpdateFields(bookPersisted, (b) =>{
                        b.EpubId = mobileViewerModelResponse.Content.EpubId;
                    });
                }
            }
            else
            {
                mobileViewerModelResponse.Content = new MobileViewerModel();
            }

            return mobileViewerModelResponse;
        }

        /// <summary>
        /// The stored record is preferred over the passed book. When the lookup fails, the error is
        /// tracked with the book's ids and URL, and the passed book is used instead.
        /// </summary>
        public async Task<MobileViewerModel> OpenBookOffline(BookRealmModel book)
        {
            using (var realm = new RealmService<BookRealmModel>())
            {
                // The key is rebuilt from the passed book's own email and platform-owned id rather
                // than from the saved login, as GetBookFromDatabase(long) does.
                var realmBook = realm.Find(BookRealmModel.CreateCompositePK(book.UserEmail, book.PlatformOwnedBookId))?.ConvertToDtoObject();
                if (realmBook == null)
                {
                    _errorTrackerService.TrackError(new ReadBookException("could not find book in database"),
                        new Dictionary<CrashProperty, object> {
                            { CrashProperty.PlatformOwnedBookId, book.PlatformOwnedBookId },
                            { CrashProperty.EpubId, book.EpubId },
                            { CrashProperty.ReaderUrl, book.ReaderUrl }
                        });
                }
                book = realmBook ?? book;

                BackendOperationService.IsOnlineReading = false;
                // The trace started here travels inside the returned model. The metric is put only
                // at the end, after any online request.
                IPerformanceTrace performanceTrace = _performanceMonitoringService.StartTrace(PerformanceTraceName.BookOpenOffline);

                if (book.EpubId == null || book.EpubId == -1)
                {
                    GetBookFromDatabase(book.PlatformOwnedBookId);
                }

                Stream contentStreamFs = await _offlineService.GetContent(book.PlatformOwnedBookId, "/r/");

                string bookContentHtml = string.Empty;
                // A null content stream leaves IndexHTMLBody as the empty string instead of
                // failing.
                if (contentStreamFs != null)
                {
                    using (var reader = new StreamReader(contentStreamFs))
                    {
                        bookContentHtml = await reader.ReadToEndAsync();
                    }
                }

                // A missing EpubId is stored as -1, the same value the check above treats like
                // null.
                MobileViewerModel mobileViewerModel = new MobileViewerModel
                {
                    Performance = performanceTrace,
                    PlatformOwnedBookId = book.PlatformOwnedBookId,
                    EpubId = book.EpubId ?? -1,
                    BookModel = book,
                    IndexHTMLBody = bookContentHtml,
                    RedirectUrl = Settings.GetOfflineReaderStartUrl(book),
                    IsValidOfflineSession = true
                };

                // When online, the offline model takes the CSRF token, session id and EpubId from
                // the online response. Performance tracing is turned off for that call, and any
                // trace the response still carries is stopped.
                if (_networkAccessService.IsNetworkAccessible())
                {
                    var onlineBookResponse = await OpenBookOnline(book, false);
                    // OpenBookOnline sets the online-reading flag; this book is still read offline.
                    BackendOperationService.IsOnlineReading = false;
                    if (!onlineBookResponse.IsErrorOccured())
                    {
                        mobileViewerModel.CSRFToken = onlineBookResponse.Content.CSRFToken;
                        mobileViewerModel.SessionId = onlineBookResponse.Content.SessionId;
                        mobileViewerModel.EpubId = onlineBookResponse.Content.EpubId;
                        onlineBookResponse.Content.Performance?.Stop();
                    }
                }
                performanceTrace.PutMetric(PerformanceMetricName.GetOfflineContent);
                return mobileViewerModel;
            }
        }

        /// <summary>
        /// Uses the saved login email, so the result matches what GetSubscriptions returns when
        /// offline.
        /// </summary>
        public List<BookRealmModel> GetBooksFromDatabase()
        {
            string email = _loginService.GetSavedAuthenticationModel().Email;
            return GetRealmBooksFromDatabase(email).ToList();
        }


        #region private
        private List<BookRealmModel> GetRealmBooksFromDatabase(string userEmail)
        {
            using (var realmBook = new RealmService<BookRealmModel>())
            {
                return realmBook.GetAll()
                                .Where(book => book.UserEmail.Equals(userEmail, StringComparison.InvariantCultureIgnoreCase))
                                .Select((book) => { return book.ConvertToDtoObject(); })
                                .ToList();
            }
        }

        /// <summary>
        /// The key combines the saved login email with the given id. The result is null when no
        /// such record exists.
        /// </summary>
        public BookRealmModel GetBookFromDatabase(long platformOwnedBookId)
        {
            using (var realmBook = new RealmService<BookRealmModel>())
            {
                string compositePK = BookRealmModel.CreateCompositePK(_loginService.GetSavedAuthenticationModel().Email, platformOwnedBookId);
                return realmBook.Find(compositePK)?.ConvertToDtoObject();
            }
        }

        /// <summary>
        /// The key is used exactly as given, with no link to the current login.
        /// </summary>
        public BookRealmModel GetBookFromDatabase(string compositePK)
        {
            using (var realmBook = new RealmService<BookRealmModel>())
            {
                return realmBook.Find(compositePK)?.ConvertToDtoObject();
            }
        }

        /// <summary>
        /// Looks up the persisted object by the DTO's key and overwrites its fields with the server
        /// values inside UpdateFields. EpubId, OrgId and RealmISBNs are not among the copied
        /// fields, so their stored values stay.
        /// </summary>
        private void UpdateLocalProperties(BookRealmModel currentBookDto, BookRealmModel newBook)
        {
            using (var realmService = new RealmService<BookRealmModel>())
            {
                var currentBook = realmService.Find(currentBookDto.CompositePK);

                realmService.UpdateFields(currentBook, (book) =>
                {
                    book.Author = newBook.Author;
                    book.BookId = newBook.BookId;
                    book.BookType = newBook.BookType;
                    book.CopyPercentage = newBook.CopyPercentage;
                    book.CoverImageUrl = newBook.CoverImageUrl;
                    book.Description = newBook.Description;
                    book.DownloadForOffline = newBook.DownloadForOffline;
                    book.ExpirationDate = newBook.ExpirationDate;
                    book.InventoryItemId = newBook.InventoryItemId;
                    book.OfflinePercent = newBook.OfflinePercent;
                    book.OfflineRange = newBook.OfflineRange;
                    book.PlatformId = newBook.PlatformId;
                    book.PlatformOwnedBookId = newBook.PlatformOwnedBookId;
                    book.PrintAllowancePercent = newBook.PrintAllowancePercent;
                    book.PrintAllowanceRange = newBook.PrintAllowanceRange;
                    book.SamplePageEnd = newBook.SamplePageEnd;
                    book.SamplePercentage = newBook.SamplePercentage;
                    book.Subtitle = newBook.Subtitle;
                    book.Title = newBook.Title;
                    book.UserEmail = newBook.UserEmail;
                    // BookState is kept only while the book may still be downloaded. Once the
                    // server withdraws offline rights, the state resets to OnlineOnly even
                    // if content was already downloaded; once it grants them to an online-only
                    // book, the book becomes NotDownloaded.
                    book.BookState = newBook.DownloadForOffline ? (book.BookState == BookState.OnlineOnly ? BookState.NotDownloaded : book.BookState) : BookState.OnlineOnly;
                });
            }
        }

        /// <summary>
        /// Books are paired by CompositePK. Stored books missing from the server list are left
        /// alone here and handled by the delete step.
        /// </summary>
        private void UpdateBooksPropertiesForExistingInBothLists(List<BookRealmModel> currentBooks, List<BookRealmModel> newBooks)
        {
            currentBooks.ForEach(savedBook =>
            {
                var newBook = newBooks.FirstOrDefault(newBook => newBook.CompositePK == savedBook.CompositePK);
                if (newBook != null)
                {
                    UpdateLocalProperties(savedBook, newBook);
                }
            });
        }

        /// <summary>
        /// Server books whose key does not appear among the stored books. These are the only books
        /// passed to UpdateBooks.
        /// </summary>
        private List<BookRealmModel> GetNeedToAddBooksList(List<BookRealmModel> currentBooks, List<BookRealmModel> newBooks)
        {
            return newBooks.Where(newBook => !currentBooks.Exists(savedBook => newBook.CompositePK == savedBook.CompositePK)).ToList();
        }

        /// <summary>
        /// Stored books whose key the server no longer returns. Equals and == compare these string
        /// keys the same way.
        /// </summary>
        private List<BookRealmModel> GetNeedToDeleteBooksList(List<BookRealmModel> currentBooks, List<BookRealmModel> newBooks)
        {
            return currentBooks.Where(oldBook => !newBooks.Exists(newBook => oldBook.CompositePK.Equals(newBook.CompositePK))).ToList();
        }

        /// <summary>
        /// Downloaded books have their local offline content removed first, and then all matching
        /// records are deleted. Books in other states only lose their record.
        /// </summary>
        private void DeleteBooks(List<BookRealmModel> booksToDelete)
        {
            using (var realmService = new RealmService<BookRealmModel>())
            {
                // The stored Realm objects matching the DTO keys, rather than the DTOs themselves,
                // are what get inspected and deleted.
                var storedBooks = realmService.GetAll()
                                                          .Where(b => booksToDelete.Exists(deleteBook => b.CompositePK == deleteBook.CompositePK));

                foreach (BookRealmModel storedBook in storedBooks)
                {
                    if (storedBook.BookState == BookState.Downloaded)
                    {
                        _bookDownloadService.DeleteLocalOfflineContent(storedBook.PlatformOwnedBookId);
                    }
                }
                realmService.DeleteCollection(storedBooks);
            }
        }

        /// <summary>
        /// Inserts or replaces each given book by its key in one call.
        /// </summary>
        private void UpdateBooks(List<BookRealmModel> booksToUpdate)
        {
            using (var realmService = new RealmService<BookRealmModel>())
            {
                realmService.UpsertCollection(booksToUpdate);
            }
        }

        /// <summary>
        /// Each asset leads to its product through the asset relationship, and then to the product
        /// details through the product relationship. Any failure, such as First finding no match or
        /// an unparsable launch id, is tracked and only that asset is skipped. Assets without DRM
        /// data are skipped without tracking.
        /// </summary>
        private List<BookRealmModel> MapBooksToRealm(ShelfAssetsModel shelfAssetsModel, string email)
        {
            List<BookRealmModel> books = new List<BookRealmModel>();
            foreach (var asset in shelfAssetsModel.Assets)
            {
                try
                {
                    var bookProduct = shelfAssetsModel.Products.First(p => p.Id == asset.Relationships.Product.Data.Id);
                    var bookDetails = shelfAssetsModel.Products.First(p => p.Id == bookProduct.Relationships.ProductDetails.Data.Id).Product;
                    string coverImageUrl = bookDetails.CoverImage != null ? (!bookDetails.CoverImage.StartsWith("https") ? bookDetails.CoverImage.Insert(0, "https:") : bookDetails.CoverImage) : bookDetails.DefaultCoverImage;

                    var drm = bookDetails.Drm;
                    if (drm != null)
                    {
                        // A book may be downloaded only if at least one percent is allowed
                        // offline. OfflinePercent 0 yields OnlineOnly, and 1 or more yields
                        // NotDownloaded.
                        bool downloadForOffline = drm.OfflinePercent >= 1;
                        var isbns = GetISBNs(bookProduct.Product.Identifiers);
                        // A launch id that does not parse throws, so that asset is logged and
                        // skipped instead of sharing one composite key with other such books.
                        long productLaunchIds = long.Parse(asset.Asset.ProductLaunchIds.Value);

                        // A missing ProductId becomes -1. With no ISBNs found, RealmISBNs stays
                        // null instead of holding an empty dictionary.
                        BookRealmModel bookRealmModel = new BookRealmModel
                        {
                            BookId = bookProduct.Product.ProductId ?? -1,
                            BookType = bookDetails.BookType,
                            CoverImageUrl = coverImageUrl,
                            Author = bookProduct.Product.Author,
                            Title = bookDetails.Title,
                            Subtitle = bookProduct.Product.Subtitle,
                            Description = bookProduct.Product.Description,
                            CopyPercentage = drm.CopyPercentage,
                            OfflinePercent = drm.OfflinePercent,
                            OfflineRange = drm.OfflineRange,
                            PrintAllowancePercent = drm.PrintAllowancePercent,
                            PrintAllowanceRange = drm.PrintAllowanceRange,
                            SamplePageEnd = drm.SamplePageEnd,
                            SamplePercentage = drm.SamplePercentage,
                            DownloadForOffline = downloadForOffline,
                            ExpirationDate = asset.Asset.ExpirationDate,
                            PlatformOwnedBookId = productLaunchIds,
                            OrgId = asset.Asset.OrgId,
                            UserEmail = email,
                            RealmISBNs = isbns.Count > 0 ? new RealmDictionaryStringString(isbns) : null,
                            BookState = downloadForOffline ? BookState.NotDownloaded : BookState.OnlineOnly,
                        };
                        // The key is created only after the initializer has set every field. The
                        // sync helpers identify books solely by CompositePK.
                        bookRealmModel.CreateCompositePK();
                        books.Add(bookRealmModel);
                    }
                }
                catch (Exception ex)
                {
                    _errorTrackerService.TrackError(ex);
                }
            }
            return books;
        }

        /// <summary>
        /// An ISBN is added under "ISBN13" or "ISBN10" only when it is non-empty, so the result may
        /// have zero, one or two entries. A null identifiers object throws, and MapBooksToRealm's
        /// catch handles it.
        /// </summary>
        private Dictionary<string, string> GetISBNs(Identifiers identifiers)
        {
            Dictionary<string, string> isbns = new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(identifiers.ISBN13))
            {
                isbns.Add("ISBN13", identifiers.ISBN13);
            }

            if (!string.IsNullOrEmpty(identifiers.ISBN10))
            {
                isbns.Add("ISBN10", identifiers.ISBN10);
            }

            return isbns;
        }
        #endregion

        #region Offline Utils
        /// <summary>
        /// Only books with an EpubId above zero are synced. Null and the -1 placeholder fail the
        /// lifted comparison, which also makes EpubId.Value below safe. For each book a backend
        /// operation service is resolved with its book id, EpubId and a null session id, awaited in
        /// turn, and disposed before the next book.
        /// </summary>
        public async Task SyncDynamicOfflineResourceStorage()
        {
            string email = _loginService.GetSavedAuthenticationModel().Email;
            var downloadedParsedBooks = GetRealmBooksFromDatabase(email).Where(b => b.EpubId > 0).ToList();

            foreach (var book in downloadedParsedBooks)
            {
                using (var backendOperationService = AppContainer.Resolve<IBackendOperationService>(
                    ("bookId", book.PlatformOwnedBookId),
                    ("epubId", book.EpubId.Value),
                    ("sessionId", null)
                    ))
                {
                    await backendOperationService.SyncDynamicOfflineResourceStorage();
                }
            }
        }
        #endregion
    }
}
