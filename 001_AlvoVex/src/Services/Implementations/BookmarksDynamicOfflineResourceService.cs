/*
 * Serves bookmark requests for one book from a local Realm store, so bookmark calls still get
 * answers while offline, and it replays queued offline changes once the network is back. Execute
 * answers GET from the store as a paged list. For POST and DELETE it tries the server first and,
 * when offline or after a failure, writes a pending row marked Create or Delete. ProcessQueue
 * sends those pending rows under one static semaphore shared by every instance. SyncStorage runs
 * ProcessQueue, then pulls every server page and rewrites the synced rows. Rows are scoped by a
 * key prefix built from the upper-cased user email and the book id held by the backend operation
 * service.
 */
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlvoVex.Extensions;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Infrastructure;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;

namespace AlvoVex.Services.Implementations
{
    /// <summary>
    /// Paging block of a bookmark list reply. The lower-case property names mirror the JSON fields,
    /// and Execute fills the same shape for its emulated GET replies.
    /// </summary>
    internal class Meta
    {
        public int limit { get; set; }
        public string next { get; set; }
        public int offset { get; set; }
        public string previous { get; set; }
        public int total_count { get; set; }
    }

    /// <summary>
    /// Whole paged reply: meta plus the raw bookmark objects, kept as JSON tokens so each one can
    /// be stored as text unchanged.
    /// </summary>
    internal class DynamicResourceWrapper
    {
        public Meta meta { get; set; }
        public JArray objects { get; set; }
    }

    internal class BookmarksDynamicOfflineResourceService : IDynamicOfflineResourceService
    {
        private IBackendOperationService backendOperationService;
        private INetworkAccessService _networkAccessService;
        private IErrorTrackerService _errorTrackerService;


        /// <summary>
        /// Only the backend service is injected. The network and error tracking services come from
        /// the Xamarin.Forms DependencyService, so both must be registered before this is built.
        /// </summary>
        public BookmarksDynamicOfflineResourceService(
            IBackendOperationService backendOperationService)
        {
            this.backendOperationService = backendOperationService;
            _networkAccessService = DependencyService.Resolve<INetworkAccessService>();
            _errorTrackerService = DependencyService.Resolve<IErrorTrackerService>();
        }

        /// <summary>
        /// Claims an operation only when the host matches the platform host and the path is under
        /// the bookmark endpoint, both ignoring case. A path ending in epubbookmark with no
        /// trailing slash does not match.
        /// </summary>
        public bool CanHandle(BackendOperation backendOperation)
        {
            return backendOperation.Url.Host.Equals(Settings.PLATFORM_HOST,
                       StringComparison.InvariantCultureIgnoreCase) &&
                   backendOperation.Url.AbsolutePath.StartsWith("/api/v2/epubbookmark/",
                       StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns true only when the network was reachable and the whole pull and store rewrite
        /// finished; offline, a failed page or any exception gives false.
        /// </summary>
        public async Task<bool> SyncStorage()
        {
            // Stays false until the very end, so every early return and every caught exception
            // reports failure.
            var isExecuted = false;
            try
            {
                if (_networkAccessService.IsNetworkAccessible())
                {
                    // Pending local changes go out before the pull, so rows it manages to replay
                    // are already synced or removed when the server list is read.
                    await ProcessQueue();

                    var userEmail = DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.UserEmailKey,
                        string.Empty);
                    var keyPrefix = $"{userEmail?.ToUpperInvariant()};{backendOperationService.BookId};";

                    var bookmarks = new List<JToken>();
                    // First page of 50, filtered to the current epub. Later URLs come from
                    // meta.next and are resolved against the platform base address.
                    var bookmarksUrl =
                        $"/api/v2/epubbookmark/?limit=50&offset=0&spine_entry__epub={backendOperationService.EpubId}";

                    // Follows meta.next until the server gives no next page or an empty page; a
                    // failed status ends the sync and leaves the local rows as they are.
                    while (bookmarksUrl != null)
                    {
                        var bookmarksResult = await backendOperationService.LoadExternalResource(
                            new BackendOperation()
                            {
                                Url = new Uri(new Uri(Settings.PlatformBaseAddress), bookmarksUrl),
                                HttpMethod = HttpMethod.Get
                            });


                        if (bookmarksResult.Response.IsSuccessStatusCode)
                        {
                            var dynamicResourceWrapper =
                                await bookmarksResult.Response.Content.ReadAsJsonAsync<DynamicResourceWrapper>();
                            // A non-empty page is kept and the loop moves to meta.next; a null
                            // next ends the loop.
                            if (dynamicResourceWrapper?.objects?.Count > 0)
                            {
                                bookmarks.AddRange(dynamicResourceWrapper.objects);
                                bookmarksUrl = dynamicResourceWrapper.meta.next;
                            }
                            else
                            {
                                // Count is null only when the reply has no objects array or reads
                                // as null, so the status and raw body are reported. A parsed but
                                // empty page ends the loop without a report.
                                if (dynamicResourceWrapper?.objects?.Count == null)
                                {
                                    var ex = new DynamicOfflineResourceSyncStorageException();
                                    var properties = new Dictionary<CrashProperty, object>
                                    {
                                        {CrashProperty.NextUrl, bookmarksUrl},
                                        {CrashProperty.StatusCode, bookmarksResult.Response.StatusCode},
                                    };
                                    var data = await bookmarksResult.Response.Content.ReadAsStringAsync();

                                    _errorTrackerService.TrackError(ex, properties, ErrorAttachmentLog.AttachmentWithText(data ?? string.Empty, "content"));
                                }
                                bookmarksUrl = null;
                            }
                        }
                        else
                        {
                            // Pages already collected are discarded here.
                            return isExecuted;
                        }
                    }

                    // The store is rewritten only after every page has been fetched. Rows still
                    // waiting in the queue are kept, unless the server no longer holds the
                    // bookmark they delete.
                    using (var realmService = new RealmService<BookmarkRealmModel>())
                    {
                        // Worked example: local rows A (None), B (Delete), C (Delete), D (Create)
                        // and server ids A, B, E. The delete step removes A as synced and C, whose
                        // server bookmark is gone; B and D stay. The upsert then adds A and E,
                        // skipping B because its key is still found, so a pending row is never
                        // overwritten by server data. An empty server list removes every row
                        // except Create ones.
                        var serverIds = bookmarks.Select(x => x.Value<string>("id")).ToList();
                        //clean sync data
                        realmService.DeleteCollection(realmService.GetAll(x => x.CompositePK.StartsWith(keyPrefix)).Where(x => x.Action == DynamicResourceAction.None || (x.Action != DynamicResourceAction.Create && !serverIds.Contains(x.Id))).ToList());
                        //update with data from Server
                        realmService.UpsertCollection(bookmarks.Select(x => GetBookmarkRealmModel(x, userEmail)).Where(x => realmService.Find(x.CompositePK) == null).ToList());
                    }

                    isExecuted = true;
                }
            }
            catch (Exception e)
            {
                // Any exception, from the requests, JSON reading or the store, is reported and
                // leaves the result false.
                _errorTrackerService.TrackError(new DynamicOfflineResourceSyncStorageException(e.Message, e));
            }

            return isExecuted;
        }

        /// <summary>
        /// Builds a synced row from a server bookmark. The id comes from its "id" field, and the
        /// whole JSON is kept as the reader's text.
        /// </summary>
        private BookmarkRealmModel GetBookmarkRealmModel(JToken bookmark, string userEmail,
            DynamicResourceAction action = DynamicResourceAction.None)
        {
            var realmModel = new BookmarkRealmModel()
            {
                UserEmail = userEmail,
                BookId = backendOperationService.BookId,
                Id = bookmark.Value<string>("id"),
                DataForEreader = bookmark.ToString(),
            };

            // CreateCompositePK is called on the new row, and its return value is what callers
            // store and look up.
            return realmModel.CreateCompositePK();
        }

        /// <summary>
        /// Routes by HTTP method. Each branch returns a response either from the server or built
        /// locally and flagged EmulatedResponse, so callers see the same shape online and offline.
        /// </summary>
        public async Task<OperationResult> Execute(BackendOperation backendOperation)
        {
            OperationResult result = null;
            // For "/api/v2/epubbookmark/42/" this leaves "42/". Only the DELETE branch uses it.
            var id = backendOperation.Url.AbsolutePath.Replace("/api/v2/epubbookmark/", string.Empty);
            var query = HttpUtility.ParseQueryString(backendOperation.Url.Query);
            var userEmail = DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.UserEmailKey,
                string.Empty);
            var keyPrefix = $"{userEmail?.ToUpperInvariant()};{backendOperationService.BookId};";

            if (backendOperation.HttpMethod == HttpMethod.Get) // get posted bookmarks
            {
                // A missing or non-numeric offset or limit becomes 0; a limit of 0 makes the
                // returned page empty.
                var offset = int.TryParse(query["offset"], out var intOffset) ? intOffset : 0;
                var limit = int.TryParse(query["limit"], out var intLimit) ? intLimit : 0;
                if (_networkAccessService.IsNetworkAccessible())
                {
                    //sync created/updated/deleted bookmarks with backend
                    await ProcessQueue();

                    // Only a first-page request triggers the full pull, so later pages are read
                    // from the store as it was synced for that first page.
                    if (offset == 0)
                    {
                        await SyncStorage();
                    }
                }

                // Every listing is read from the store, online or not. Rows marked Delete are
                // hidden, while unsent Create rows show with their temporary ids.
                using var realmService = new RealmService<BookmarkRealmModel>();
                var items =
                    realmService.GetAll(
                        x => x.CompositePK.StartsWith(keyPrefix) && x.ActionRaw != (int) DynamicResourceAction.Delete);

                var count = items.Count();
                string nextUrl = null;
                string prevUrl = null;
                // Example with limit 50 and 120 rows: offset 50 gives next offset 100 and previous
                // offset 0. Offset 100 gives no next, since 150 is not below 120, and offset 0
                // gives no previous.
                if (offset + limit < count)
                {
                    nextUrl = $"/api/v2/epubbookmark/?limit={limit}&offset={offset + limit}&spine_entry__epub={backendOperationService.EpubId}";
                }

                if (offset - limit >= 0)
                {
                    prevUrl = $"/api/v2/epubbookmark/?limit={limit}&offset={offset - limit}&spine_entry__epub={backendOperationService.EpubId}";
                }

                // Each stored text is parsed back to JSON, so objects holds bookmarks, not
                // strings.
                var data = JsonConvertHelper.SerializeObject(new DynamicResourceWrapper()
                {
                    meta = new Meta()
                    {
                        limit = limit,
                        next = nextUrl,
                        offset = offset,
                        previous = prevUrl,
                        total_count = count
                    },
                    objects = JArray.FromObject(items.Skip(offset).Take(limit).Select(x =>
                        JToken.Parse(x.DataForEreader)))
                });

                result = new OperationResult()
                {
                    Status = OperationResultStatus.EmulatedResponse,
                    Response = new HttpResponseMessage()
                    {
                        StatusCode = HttpStatusCode.OK,
                        Content = new StringContent(data, Encoding.UTF8, "application/json"),
                    }
                };
            }
            else if (backendOperation.HttpMethod == HttpMethod.Post)
            {
                if (_networkAccessService.IsNetworkAccessible())
                {
                    // Queued changes are replayed before the new create is forwarded.
                    await ProcessQueue();
                    result = await backendOperationService.LoadExternalResource(backendOperation);
                    if (result.Response.IsSuccessStatusCode)
                    {
                        var resultString = await result.Response.Content.ReadAsStringAsync();
                        var bookmark = JObject.Parse(resultString);
                        var bookmarkId = bookmark.Value<string>("id");

                        using var realmService = new RealmService<BookmarkRealmModel>();
                        // Delete and insert run inside one UpdateFields call with no target row,
                        // replacing any row already stored under the server's id with the synced
                        // reply.
                        realmService.UpdateFields(null, x =>
                        {
                            var existedBookmark = realmService.Find(
                                BookmarkRealmModel.CreateCompositePK(userEmail, backendOperationService.BookId, bookmarkId
                                ));
                            if (existedBookmark != null)
                            {
                                realmService.Delete(existedBookmark);
                            }

                            realmService.Upsert(GetBookmarkRealmModel(bookmark, userEmail));
                        });
                    }
                }

                // Reached offline or after a failed status. A server failure also falls back to a
                // local create, which the queue will post again later.
                if (result?.Response.IsSuccessStatusCode != true)
                {
                    // The body must be JSON object text, and JObject.Add below throws if it
                    // already has an id property. Neither case is caught here.
                    var resultString = Encoding.UTF8.GetString(backendOperation.Body);
                    var bookmark = JObject.Parse(resultString);

                    // A new GUID becomes the local id until ProcessQueue posts the row and stores
                    // it again under the id the server returns.
                    var tempId = Guid.NewGuid().ToString();
                    bookmark.Add("id", tempId);

                    using var realmService = new RealmService<BookmarkRealmModel>();

                    // DataForBackend keeps the body as sent, without the local id, for the later
                    // POST. DataForEreader carries the id so the reader can list and delete the
                    // bookmark.
                    var realmModel = new BookmarkRealmModel()
                    {
                        UserEmail = userEmail,
                        BookId = backendOperationService.BookId,
                        Id = tempId,
                        Action = DynamicResourceAction.Create,
                        DataForBackend = resultString,
                        DataForEreader = bookmark.ToString(),
                    };

                    realmService.Upsert(realmModel.CreateCompositePK());

                    // The reply is a 201 with the body plus its local id, shaped as a server
                    // create would be.
                    result = new OperationResult()
                    {
                        Status = OperationResultStatus.EmulatedResponse,
                        Response = new HttpResponseMessage()
                        {
                            StatusCode = HttpStatusCode.Created,
                            Content = new StringContent(bookmark.ToString(), Encoding.UTF8, "application/json"),
                        }
                    };
                }
            }
            else if (backendOperation.HttpMethod == HttpMethod.Delete)
            {
                // Slashes are trimmed from both ends, so "42/" from the path becomes "42".
                var bookmarkId = id.Trim('/');

                if (_networkAccessService.IsNetworkAccessible())
                {
                    // Queued changes are replayed before this delete is forwarded.
                    await ProcessQueue();
                    result = await backendOperationService.LoadExternalResource(backendOperation);

                    // On success the local row under that id is removed.
                    if (result.Response.IsSuccessStatusCode)
                    {
                        using var realmService = new RealmService<BookmarkRealmModel>();
                        realmService.Delete(BookmarkRealmModel.CreateCompositePK(userEmail,
                            backendOperationService.BookId, bookmarkId));
                    }
                }

                // Offline or after a failed status, the delete is recorded locally and a 204 is
                // emulated.
                if (result?.Response.IsSuccessStatusCode != true)
                {
                    using var realmService = new RealmService<BookmarkRealmModel>();
                    var bookmark = realmService.Find(
                        BookmarkRealmModel.CreateCompositePK(userEmail, backendOperationService.BookId,
                            bookmarkId));
                    // A bookmark never sent to the server is simply dropped; a synced one is
                    // marked Delete for replay. An id with no local row leaves nothing to do.
                    if (bookmark?.Action == DynamicResourceAction.Create)
                    {
                        realmService.Delete(bookmark);
                    }
                    else if (bookmark != null)
                    {
                        realmService.UpdateFields(bookmark, bookmark => { bookmark.Action = DynamicResourceAction.Delete; });
                    }

                    result = new OperationResult()
                    {
                        Status = OperationResultStatus.EmulatedResponse,
                        Response = new HttpResponseMessage()
                        {
                            StatusCode = HttpStatusCode.NoContent
                        }
                    };
                }
            }
            else
            {
                // Any other method is reported, and the fallback below still answers it.
                _errorTrackerService.TrackError(new ArgumentOutOfRangeException(nameof(backendOperation.HttpMethod)));
            }

            // Only the unsupported-method branch leaves result null; it then gets an empty JSON
            // response flagged FakeSuccess.
            if (result == null)
            {
                result = new OperationResult()
                {
                    Status = OperationResultStatus.FakeSuccess,
                    Response = NetworkOperationHelper.GetEmptyResponse("application/json")
                };
            }
            
            return result;
        }

        /// <summary>
        /// Static, so its single slot is shared by every instance and queue replays run one at a
        /// time across all of them.
        /// </summary>
        private static SemaphoreSlim ProcessQueueSemaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Sends each pending row for the current user and book to the server. A failed row stays
        /// pending for the next call, and each failure is reported without stopping the loop.
        /// </summary>
        private async Task ProcessQueue()
        {
            if (_networkAccessService.IsNetworkAccessible())
            {
                // Set only after WaitAsync returns, so Release is never called for a wait that did
                // not complete.
                var locked = false;

                try
                {
                    await ProcessQueueSemaphore.WaitAsync();
                    locked = true;
                    var userEmail = DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.UserEmailKey,
                        string.Empty);
                    var keyPrefix = $"{userEmail?.ToUpperInvariant()};{backendOperationService.BookId};";

                    using var realmServiceOuter = new RealmService<BookmarkRealmModel>();
                    // Projected to plain values and listed up front, so the loop works on values
                    // captured before any row is deleted or rewritten.
                    var bookmarks = realmServiceOuter
                        .GetAll(x => x.CompositePK.StartsWith(keyPrefix) && x.ActionRaw != (int) DynamicResourceAction.None)
                        .Select(x => new
                        {
                            x.CompositePK,
                            x.Action,
                            x.DataForBackend,
                            x.Id
                        }).ToList();

                    foreach (var bookmark in bookmarks)
                    {
                        // Per-row catch: one failing request or store write is reported, and the
                        // next row still runs.
                        try
                        {
                            switch (bookmark.Action)
                            {
                                case DynamicResourceAction.Create:
                                    // Posts the body kept from the offline create, encoded as
                                    // UTF-8 JSON.
                                    var result = await backendOperationService.LoadExternalResource(
                                        new BackendOperation()
                                        {
                                            Url = new Uri(new Uri(Settings.PlatformBaseAddress), "/api/v2/epubbookmark/"),
                                            HttpMethod = HttpMethod.Post,
                                            Headers = new Dictionary<string, string>(StringComparer
                                                .InvariantCultureIgnoreCase)
                                            {
                                                {"Content-Type", "application/json; utf-8"}
                                            },
                                            Body = Encoding.UTF8.GetBytes(bookmark.DataForBackend)
                                        });
                                    // On a failed status the row keeps its Create mark and
                                    // temporary id.
                                    if (result.Response.IsSuccessStatusCode)
                                    {
                                        var data = await result.Response.Content.ReadAsStringAsync();
                                        using var realmService = new RealmService<BookmarkRealmModel>();
                                        // On success the row is stored again, synced, under the
                                        // server id of the reply, as an online create stores it,
                                        // so a later delete by that id finds it.
                                        realmService.UpdateFields(null, _ =>
                                        {
                                            realmService.Delete(bookmark.CompositePK);
                                            realmService.Upsert(GetBookmarkRealmModel(JObject.Parse(data), userEmail));
                                        });
                                    }

                                    break;
                                // Rows marked Update are left pending; nothing is sent for them.
                                case DynamicResourceAction.Update:
                                    break;
                                case DynamicResourceAction.Delete:
                                    // Uses the row's id in the path. On success the row is
                                    // removed; on failure it stays marked Delete.
                                    var deleteResult = await backendOperationService.LoadExternalResource(
                                        new BackendOperation()
                                        {
                                            Url = new Uri(new Uri(Settings.PlatformBaseAddress), "/api/v2/epubbookmark/" + bookmark.Id + "/"),
                                            HttpMethod = HttpMethod.Delete
                                        });
                                    if (deleteResult.Response.IsSuccessStatusCode)
                                    {
                                        using var realmService = new RealmService<BookmarkRealmModel>();
                                        realmService.Delete(bookmark.CompositePK);
                                    }

                                    break;
                                // None is not expected here; the throw is caught and reported by
                                // the per-row catch.
                                case DynamicResourceAction.None:
                                    throw new NotImplementedException($"Action \"{bookmark.Action}\" is not implements");
                                // Any other action value skips the row.
                                default:
                                    continue;
                            }
                        }
                        catch (Exception e)
                        {
                            _errorTrackerService.TrackError(e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failures outside the per-row work, such as reading the store, are reported
                    // here, and the lock is still released below.
                    _errorTrackerService.TrackError(e);
                }
                finally
                {
                    if (locked)
                    {
                        ProcessQueueSemaphore.Release();
                    }
                }
            }
        }
    }
}
