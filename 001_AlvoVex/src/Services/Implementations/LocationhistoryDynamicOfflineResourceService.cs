/*
 * Handles the e-reader's location-history requests to the platform's epublocationhistory endpoint
 * and keeps a local Realm copy per user and book, so reads and writes still answer when offline.
 * CanHandle claims the matching operations. Execute answers GET from the local store after
 * syncing. It forwards POST and PUT when online, and when that fails it stores the change locally
 * with a pending action and returns an emulated 200. ProcessQueue replays pending Create and
 * Update rows to the server. SyncStorage pulls every page for the epub and owner and merges the
 * rows in without dropping pending local edits. Local rows are selected by a key prefix built from
 * the upper-cased email and the book id.
 */
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using AlvoVex.Extensions;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace AlvoVex.Services.Implementations
{
    /// <summary>
    /// Implements the dynamic offline resource contract for location history; all reads and writes
    /// go through RealmService&lt;LocationHistoryRealmModel&gt;.
    /// </summary>
    internal class LocationhistoryDynamicOfflineResourceService : IDynamicOfflineResourceService
    {
        /// <summary>
        /// Supplies BookId and EpubId for keys and queries, and performs the actual HTTP calls
        /// through LoadExternalResource.
        /// </summary>
        private IBackendOperationService _backendOperationService;
        private ILoginService _loginService;
        private INetworkAccessService _networkAccessService;
        private IErrorTrackerService _errorTrackerService;

        public LocationhistoryDynamicOfflineResourceService(IBackendOperationService backendOperationService)
        {
            _backendOperationService = backendOperationService;

            // The remaining collaborators are resolved from the Xamarin.Forms DependencyService
            // rather than passed in, so they must be registered before this service is
            // constructed.
            _loginService = DependencyService.Resolve<ILoginService>();
            _networkAccessService = DependencyService.Resolve<INetworkAccessService>();
            _errorTrackerService = DependencyService.Resolve<IErrorTrackerService>();
        }

        /// <summary>
        /// Both checks ignore case. A URL on PLATFORM_HOST with path
        /// "/api/v2/epublocationhistory/42/" matches, but "/api/v2/epublocationhistory" without the
        /// trailing slash does not.
        /// </summary>
        public bool CanHandle(BackendOperation backendOperation)
        {
            return backendOperation.Url.Host.Equals(Settings.PLATFORM_HOST, StringComparison.InvariantCultureIgnoreCase)
                && backendOperation.Url.AbsolutePath
                    .StartsWith("/api/v2/epublocationhistory/", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns true only when every page loaded and the merge finished. It returns false when
        /// the network is unavailable, when a page returns a non-success status, or when any
        /// exception occurs; exceptions are tracked, not rethrown.
        /// </summary>
        public async Task<bool> SyncStorage()
        {
            bool result = false;
            if (_networkAccessService.IsNetworkAccessible())
            {
                try
                {
                    // Pending offline changes are sent first, because the local rows for this user
                    // and book are replaced below with what the server returns.
                    await ProcessQueue();

                    var authenticationData = _loginService.GetSavedAuthenticationModel();
                    string keyPrefix = $"{authenticationData.Email?.ToUpperInvariant()};{_backendOperationService.BookId};";
                    List<JToken> updatedLocationHistoryData = new List<JToken>();

                    // Only the first page uses this query. Later pages take meta.next from the
                    // previous reply.
                    string nextUrl = $"/api/v2/epublocationhistory/?epub={_backendOperationService.EpubId}&owner={authenticationData.PlatformOwnerId}";

                    // Pages are followed through meta.next until the server returns null or a page
                    // with no objects; a non-success status ends the sync unsuccessfully and leaves
                    // the local rows as they are. Rows from all pages are collected before the
                    // database is touched.
                    do
                    {
                        // A relative nextUrl is resolved against the platform base address.
                        OperationResult response = await _backendOperationService.LoadExternalResource(new BackendOperation() { Url = new Uri(new Uri(Settings.PlatformBaseAddress), nextUrl), HttpMethod = HttpMethod.Get });
                        if (response.Response.IsSuccessStatusCode)
                        {
                            var dynamicResourceWrapper = await response.Response.Content.ReadAsJsonAsync<DynamicResourceWrapper>();

                            // A null wrapper, null objects or an empty list all fall through to
                            // the else branch, which ends paging.
                            if (dynamicResourceWrapper?.objects?.Count > 0)
                            {
                                updatedLocationHistoryData.AddRange(dynamicResourceWrapper.objects);
                                // A null meta here throws, which the outer catch tracks, and the
                                // method returns false.
                                nextUrl = dynamicResourceWrapper.meta.next;
                            }
                            else
                            {
                                // An empty list is treated as a normal end of data. Only a missing
                                // objects array is reported, with the raw body attached.
                                if (dynamicResourceWrapper?.objects == null)
                                {
                                    _errorTrackerService.TrackError(new DynamicOfflineResourceSyncStorageException(), new Dictionary<CrashProperty, object>
                                    {
                                        { CrashProperty.NextUrl, nextUrl },
                                        { CrashProperty.StatusCode, response.Response.StatusCode },
                                    }, ErrorAttachmentLog.AttachmentWithText(await response.Response.Content.ReadAsStringAsync() ?? string.Empty, "content"));
                                }
                                nextUrl = null;
                            }
                        }
                        else
                        {
                            // Returns false, and rows gathered from earlier pages are discarded.
                            return result;
                        }
                    }
                    while (nextUrl != null);

                    using (var realmService = new RealmService<LocationHistoryRealmModel>())
                    {
                        // The rows under the prefix are removed before the server's rows are
                        // upserted in their place. Rows still waiting in the queue are kept, unless
                        // the server no longer holds the record they change.
                        var serverIds = updatedLocationHistoryData.Select(x => x.Value<string>("id")).ToList();
                        // A row is deleted if it is synced (None), or if it is pending Update or
                        // Delete and its id is absent from the server list. Create rows always
                        // survive. For example, local A(None), B(Update, on server), C(Update,
                        // gone) and D(Create) leave B and D.
                        realmService.DeleteCollection(realmService.GetAll(x => x.CompositePK.StartsWith(keyPrefix)).Where(x => x.Action == DynamicResourceAction.None || (x.Action != DynamicResourceAction.Create && !serverIds.Contains(x.Id))).ToList());
                        // Server rows whose key already exists locally are skipped, so a surviving
                        // pending row such as B keeps its local edit instead of the server copy.
                        foreach (var lh in updatedLocationHistoryData.Select(x => GetLocationHistoryRealmModel(x, authenticationData.Email)).Where(x => realmService.Find(x.CompositePK) == null))
                        {
                            realmService.Upsert(lh);
                        }
                        // Set only after the merge completes, so any exception above leaves the
                        // result false.
                        result = true;
                    }
                }
                catch (Exception ex)
                {
                    // The original exception is wrapped as the inner exception, with its message
                    // copied.
                    _errorTrackerService.TrackError(new DynamicOfflineResourceSyncStorageException(ex.Message, ex));
                }
            }
            return result;
        }

        /// <summary>
        /// Stores the whole JSON record as DataForEreader under its "id". The default action None
        /// marks the row as synced. CreateCompositePK fills the key and returns the same model for
        /// chaining.
        /// </summary>
        private LocationHistoryRealmModel GetLocationHistoryRealmModel(JToken locationHistory, string userEmail, DynamicResourceAction action = DynamicResourceAction.None)
        {
            var realmModel = new LocationHistoryRealmModel
            {
                UserEmail = userEmail,
                BookId = _backendOperationService.BookId,
                Id = locationHistory.Value<string>("id"),
                DataForEreader = locationHistory.ToString(),
                Action = action,
            };
            return realmModel.CreateCompositePK();
        }

        /// <summary>
        /// Throws when email is null, since ToUpperInvariant is called on it directly.
        /// </summary>
        private string CreateCompositePKPrefix(string email, long bookId)
        {
            return $"{email.ToUpperInvariant()};{bookId};";
        }

        /// <summary>
        /// GET is always served from local rows. POST and PUT prefer the server and fall back to
        /// local storage. Any other method gets an empty success response.
        /// </summary>
        public async Task<OperationResult> Execute(BackendOperation backendOperation)
        {
            OperationResult result = null;
            // "/api/v2/epublocationhistory/42/" leaves resource "42/".
            string resource = backendOperation.Url.AbsolutePath.Replace("/api/v2/epublocationhistory/", string.Empty);
            var authenticationData = _loginService.GetSavedAuthenticationModel();
            // Writes key rows by this preferences email, while reads filter by the authentication
            // email through keyPrefix. Both must name the same user for written rows to appear in
            // GET.
            string userEmail = DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.UserEmailKey, string.Empty);
            string keyPrefix = CreateCompositePKPrefix(authenticationData.Email, _backendOperationService.BookId);

            if (backendOperation.HttpMethod == HttpMethod.Get)
            {
                if (_networkAccessService.IsNetworkAccessible())
                {
                    // The queue is flushed before the sync. SyncStorage then runs ProcessQueue
                    // once more itself.
                    await ProcessQueue();
                    await SyncStorage();
                }
                using (var realmService = new RealmService<LocationHistoryRealmModel>())
                {
                    // Rows marked Delete and rows without e-reader data are hidden from the
                    // reader.
                    var locationHistories = realmService
                        .GetAll(x => x.CompositePK.StartsWith(keyPrefix) && x.ActionRaw != (int)DynamicResourceAction.Delete)
                        .Where(x => !string.IsNullOrWhiteSpace(x.DataForEreader))
                        .ToList();

                    // Each row's JSON is deserialized only to sort by LastModified, newest first.
                    var recordsOrdered = locationHistories
                        .Select(lh => JsonConvertHelper.DeserializeObject<LocationHistoryRecord>(lh.DataForEreader))
                        .OrderByDescending(lhr => lhr.LastModified)
                        .ToList();

                    // The rows follow the sorted order by matching Id. A row whose Id is not found
                    // gets index -1 and sorts to the front.
                    locationHistories = locationHistories.OrderBy(lhe => recordsOrdered.FindIndex(x => x.Id == lhe.Id)).ToList();

                    // Every matching row goes into a single page. The limit of 20 is fixed in the
                    // meta and does not cap objects, and total_count equals the number of rows
                    // returned.
                    var emulationResultString = JsonConvertHelper.SerializeObject(new DynamicResourceWrapper
                    {
                        meta = new Meta
                        {
                            limit = 20,
                            next = null,
                            offset = 0,
                            previous = null,
                            total_count = locationHistories.Count,
                        },
                        objects = JArray.FromObject(locationHistories.Select(x => JToken.Parse(x.DataForEreader))),
                    });
                    // Marked EmulatedResponse because the body was built locally, not received
                    // from the server.
                    result = new OperationResult
                    {
                        Status = OperationResultStatus.EmulatedResponse,
                        Response = new HttpResponseMessage { StatusCode = HttpStatusCode.OK, Content = new StringContent(emulationResultString, Encoding.UTF8, "application/json") },
                    };
                }
            }
            else if (backendOperation.HttpMethod == HttpMethod.Post)
            {
                if (_networkAccessService.IsNetworkAccessible())
                {
                    await ProcessQueue();

                    // Forwards the reader's operation unchanged. On success the server's reply
                    // becomes the local synced row under the server-assigned id.
                    result = await _backendOperationService.LoadExternalResource(backendOperation);
                    if (result.Response.IsSuccessStatusCode)
                    {
                        string backendData = await result.Response.Content.ReadAsStringAsync();

                        using (var realmService = new RealmService<LocationHistoryRealmModel>())
                        {
                            // The server's copy is stored as synced under the server-assigned id.
                            realmService.Upsert(GetLocationHistoryRealmModel(JObject.Parse(backendData), userEmail));
                        }
                    }
                }

                // Covers the offline case, a null result and a non-success reply alike, so a
                // rejected POST is also stored for a later retry.
                if (result?.Response.IsSuccessStatusCode != true)
                {
                    // The body must be UTF-8 JSON for a single object, or JObject.Parse throws.
                    var data = Encoding.UTF8.GetString(backendOperation.Body);
                    var locationHistory = JObject.Parse(data);
                    // A local GUID stands in as the id until the queue posts the record and
                    // replaces the row with the server's copy.
                    string id = Guid.NewGuid().ToString();
                    // JObject.Add throws if the body already has an "id" property.
                    locationHistory.Add("id", id);
                    var dataForEreader = locationHistory.ToString();

                    using (var realmService = new RealmService<LocationHistoryRealmModel>())
                    {
                        // Stored under its local id and marked Create, so the queue posts it later.
                        var lhr = GetLocationHistoryRealmModel(locationHistory, userEmail, DynamicResourceAction.Create);
                        // DataForBackend keeps the body exactly as sent, without the local id,
                        // because the queue posts it as is.
                        lhr.DataForBackend = data;
                        realmService.Upsert(lhr);

                        result = new OperationResult
                        {
                            Status = OperationResultStatus.EmulatedResponse,
                            Response = new HttpResponseMessage { StatusCode = HttpStatusCode.OK, Content = new StringContent(dataForEreader, Encoding.UTF8, "application/json") },
                        };
                    }
                }
            }
            else if (backendOperation.HttpMethod == HttpMethod.Put)
            {
                // Trimming slashes turns "42/" into the id "42".
                string id = resource.Trim('/');

                if (_networkAccessService.IsNetworkAccessible())
                {
                    await ProcessQueue();

                    result = await _backendOperationService.LoadExternalResource(backendOperation);

                    if (result.Response.IsSuccessStatusCode)
                    {
                        string backendData = await result.Response.Content.ReadAsStringAsync();

                        using (var realmService = new RealmService<LocationHistoryRealmModel>())
                        {
                            // Finds the row by key. If no local row exists, the server's
                            // successful reply is not stored.
                            realmService.UpdateFields(null,
                            _ =>
                            {
                                var compPk = LocationHistoryRealmModel.CreateCompositePK(userEmail, _backendOperationService.BookId, id);
                                var lh = realmService.Find(compPk);
                                var data = realmService.GetAll();
                                if (lh != null)
                                {
                                    lh.DataForEreader = backendData;
                                    lh.Action = DynamicResourceAction.None;
                                    lh.DataForBackend = null;
                                }
                            });
                        }
                    }
                }

                // The same fallback rule as POST: offline, a null result or a non-success reply
                // stores the edit locally.
                if (result?.Response.IsSuccessStatusCode != true)
                {
                    var data = Encoding.UTF8.GetString(backendOperation.Body);
                    var locationHistory = JObject.Parse(data);
                    locationHistory.Add("id", id);
                    // Stamps the current UTC time with six fractional digits so the local copy
                    // carries a fresh last_modified value for GET ordering.
                    locationHistory.Add("last_modified", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffff"));
                    var dataForEreader = locationHistory.ToString();

                    using (var realmService = new RealmService<LocationHistoryRealmModel>())
                    {
                        realmService.UpdateFields(null,
                        _ =>
                        {
                            var lhr = realmService.Find(LocationHistoryRealmModel.CreateCompositePK(userEmail, _backendOperationService.BookId, id));
                            if (lhr != null)
                            {
                                // A row still pending Create stays Create, so the queue posts the
                                // edited body as a new record. Any other row becomes Update and is
                                // sent later as a PUT.
                                lhr.Action = lhr.Action == DynamicResourceAction.Create ? DynamicResourceAction.Create : DynamicResourceAction.Update;
                                lhr.DataForBackend = data;
                                lhr.DataForEreader = dataForEreader;
                            }
                        });

                        // The emulated 200 is returned even when no local row matched the id.
                        result = new OperationResult
                        {
                            Status = OperationResultStatus.EmulatedResponse,
                            Response = new HttpResponseMessage { StatusCode = HttpStatusCode.OK, Content = new StringContent(dataForEreader, Encoding.UTF8, "application/json") },
                        };
                    }
                }
            }
            else
            {
                // An unsupported method is reported to the error tracker rather than thrown, and
                // execution continues to the fallback result.
                _errorTrackerService.TrackError(new ArgumentOutOfRangeException(nameof(backendOperation.HttpMethod)));
            }

            // Only methods other than GET, POST and PUT arrive here with no result. They receive
            // an empty 200 marked FakeSuccess.
            if (result == null)
            {
                result = new OperationResult
                {
                    Status = OperationResultStatus.FakeSuccess,
                    Response = NetworkOperationHelper.GetEmptyResponse("application/json", HttpStatusCode.OK),
                };
            }

            return result;
        }

        /// <summary>
        /// Static, so only one queue run proceeds at a time across all instances. Later callers
        /// wait instead of sending the same pending rows twice.
        /// </summary>
        static SemaphoreSlim ProcessQueueSemaphore = new SemaphoreSlim(1);
        private async Task ProcessQueue()
        {
            if (_networkAccessService.IsNetworkAccessible())
            {
                // Release happens only when WaitAsync actually completed, so a failure before
                // acquiring the semaphore does not over-release it.
                bool locked = false;
                try
                {
                    await ProcessQueueSemaphore.WaitAsync();
                    locked = true;

                    var authenticationData = _loginService.GetSavedAuthenticationModel();
                    string keyPrefix = CreateCompositePKPrefix(authenticationData.Email, _backendOperationService.BookId);
                    using (var realmServiceOuter = new RealmService<LocationHistoryRealmModel>())
                    {
                        // The pending fields are copied into plain objects before the loop, so
                        // deleting or updating rows during the loop does not disturb the
                        // iteration.
                        var locationHistories = realmServiceOuter.GetAll(x => x.CompositePK.StartsWith(keyPrefix) && x.ActionRaw != (int)DynamicResourceAction.None)
                            .Select(x => new { x.CompositePK, x.Action, x.DataForBackend, x.Id })
                            .ToList();
                        foreach (var locationHistory in locationHistories)
                        {
                            // Each row has its own try, so one failing row is tracked and the rest
                            // are still sent.
                            try
                            {
                                switch (locationHistory.Action)
                                {
                                    case DynamicResourceAction.Create:
                                        // Posts the stored original body. A non-success reply
                                        // leaves the row marked Create, and the next run retries
                                        // it.
                                        var responsePost = await _backendOperationService.LoadExternalResource(new BackendOperation
                                        {
                                            Url = new Uri(new Uri(Settings.PlatformBaseAddress), $"/api/v2/epublocationhistory/"),
                                            HttpMethod = HttpMethod.Post,
                                            Headers = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase) { { "Content-Type", "application/json; utf-8" } },
                                            Body = Encoding.UTF8.GetBytes(locationHistory.DataForBackend),
                                        });

                                        if (responsePost.Response.IsSuccessStatusCode)
                                        {
                                            string data = await responsePost.Response.Content.ReadAsStringAsync();
                                            using (var realmService = new RealmService<LocationHistoryRealmModel>())
                                            {
                                                // Stored again, synced, under the server id of the
                                                // reply, so a later change by that id finds it.
                                                realmService.UpdateFields(null, _ =>
                                                {
                                                    // The row under the local GUID key is removed and
                                                    // the server's reply is stored as synced under the
                                                    // server id, so later changes made by that id find
                                                    // it.
                                                    realmService.Delete(locationHistory.CompositePK);
                                                    realmService.Upsert(GetLocationHistoryRealmModel(JObject.Parse(data), authenticationData.Email));
                                                });
                                            }
                                        }
                                        break;
                                    case DynamicResourceAction.Update:
                                        // Sends a PUT to the row's id. A non-success reply leaves
                                        // the row marked Update for the next run.
                                        var responsePut = await _backendOperationService.LoadExternalResource(new BackendOperation
                                        {
                                            Url = new Uri(new Uri(Settings.PlatformBaseAddress), $"/api/v2/epublocationhistory/{locationHistory.Id}/"),
                                            HttpMethod = HttpMethod.Put,
                                            Headers = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase) { { "Content-Type", "application/json; utf-8" } },
                                            Body = Encoding.UTF8.GetBytes(locationHistory.DataForBackend),
                                        });

                                        if (responsePut.Response.IsSuccessStatusCode)
                                        {
                                            var data = await responsePut.Response.Content.ReadAsStringAsync();
                                            using (var realmService = new RealmService<LocationHistoryRealmModel>())
                                            {
                                                realmService.UpdateFields(null, _ =>
                                                {
                                                    var updatedLocationHistory = realmService.Find(locationHistory.CompositePK);
                                                    // The row is looked up again by key and overwritten
                                                    // with the server's reply, then marked synced.
                                                    updatedLocationHistory.DataForEreader = data;
                                                    updatedLocationHistory.Action = DynamicResourceAction.None;
                                                });
                                            }
                                        }
                                        break;
                                    default:
                                        // Any other action, such as Delete, throws here. The inner
                                        // catch tracks it and the row stays pending for every
                                        // later run.
                                        throw new NotImplementedException($"Action \"{locationHistory.Action}\" is not implemented");
                                }
                            }
                            catch (Exception ex)
                            {
                                _errorTrackerService.TrackError(ex);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures outside the per-row loop, such as reading the
                    // authentication data or building the key prefix.
                    _errorTrackerService.TrackError(ex);
                }
                finally
                {
                    if (locked)
                    {
                        // Runs even after a tracked exception, so later queue runs are not
                        // blocked.
                        ProcessQueueSemaphore.Release();
                    }
                }
            }
        }
    }
}
