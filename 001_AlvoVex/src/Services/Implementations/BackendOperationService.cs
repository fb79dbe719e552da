/*
 * Routes each backend request from a book reader to one of several sources and wraps the outcome
 * in an OperationResult tagged with that source. Execute tries them in this order: ping handling,
 * a bundled static resource, the first dynamic offline-resource service that accepts the request,
 * the book's offline content cache, and then the network. For a downloaded book, any non-success
 * answer other than a ping is turned into an empty 200 JSON reply. Pings run under a semaphore; a
 * ping may refresh the session id once from the mobile viewer response, and it raises OnLoggedOut
 * at most once, after which _isLoggedOut stops further pings. The constructor attaches a
 * connectivity handler that only Dispose removes.
 */
using AlvoVex.Helpers;
using AlvoVex.Models.Exceptions;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using AlvoVex.Infrastructure;

namespace AlvoVex.Services.Implementations
{
    public class BackendOperationService : BaseService, IDisposable, IBackendOperationService
    {
        #region Constants

        /// <summary>
        /// Ping replies with any of these statuses mark the session as logged out. RequestTimeout
        /// is also in SessionExpiredStatusCodes, but this list is checked first, so a ping answered
        /// with RequestTimeout is handled as a logout, not as a session refresh.
        /// </summary>
        public static HttpStatusCode[] LoggedoutStatusCodes = new[]
        {
            HttpStatusCode.UnavailableForLegalReasons,
            HttpStatusCode.RequestTimeout
        };

        /// <summary>
        /// Ping statuses that trigger one session refresh through the mobile viewer response,
        /// followed by a second ping. A second hit on this list after the refresh ends in logout.
        /// </summary>
        public static HttpStatusCode[] SessionExpiredStatusCodes = new[]
        {
            HttpStatusCode.RequestTimeout,
            HttpStatusCode.Forbidden
        };

        #endregion // Constants

        #region Private fields

        /// <summary>
        /// Maps absolute request URLs, compared case-insensitively, to a MIME type and an optional
        /// bundled resource path; TryGetStaticResource answers any match locally. Entries with a
        /// null path get an empty body of the given type, so those scripts are never fetched. A key
        /// must equal Uri.AbsoluteUri apart from case, query string included, or the request falls
        /// through to the other sources.
        /// </summary>
        private static Dictionary<string, (string mime, string resourcePath)> staticResources = new Dictionary<string, (string mime, string resourcePath)>(StringComparer.InvariantCultureIgnoreCase)
        {
            {
                "https://www.googletagmanager.com/gtm.js?id=GTM-PLACEHOLDER",
                ("application/javascript", null)
            },
            {
                "https://www.google-analytics.com/analytics.js",
                ("application/javascript", null)
            },
            {
                "https://alvovex.trackinglibrary.prodperfect.com/keen-tracking.min.js",
                ("application/javascript", null)
            },
            {
                "https://js-agent.newrelic.com/nr-1169.min.js",
                ("application/javascript", null)
            },
            {
                "https://js-agent.newrelic.com/nr-1173.min.js",
                ("application/javascript", null)
            },
            {
                "https://fonts.gstatic.com/s/sourcesanspro/v13/6xK3dSBYKcSV-LCoeQqfX1RYOo3qOK7g.ttf",
                ("font/ttf", "static/sourcesanspro.6xK3dSBYKcSV-LCoeQqfX1RYOo3qOK7g.ttf")
            },
            {
                "https://fonts.gstatic.com/s/sourcesanspro/v13/6xKydSBYKcSV-LCoeQqfX1RYOo3ik4zwlxdr.ttf",
                ("font/ttf", "static/sourcesanspro.6xKydSBYKcSV-LCoeQqfX1RYOo3ik4zwlxdr.ttf")
            },
            {
                "https://fonts.gstatic.com/s/sourcesanspro/v13/6xKwdSBYKcSV-LCoeQqfX1RYOo3qPZZklyds18E.ttf",
                ("font/ttf", "static/sourcesanspro.6xKwdSBYKcSV-LCoeQqfX1RYOo3qPZZklyds18E.ttf")
            },
            {
                "https://fonts.gstatic.com/s/sourcesanspro/v13/6xK1dSBYKcSV-LCoeQqfX1RYOo3qPZ7nsDc.ttf",
                ("font/ttf", "static/sourcesanspro.6xK1dSBYKcSV-LCoeQqfX1RYOo3qPZ7nsDc.ttf")
            },
            {
                "https://fonts.gstatic.com/s/sourcesanspro/v13/6xKydSBYKcSV-LCoeQqfX1RYOo3i94_wlxdr.ttf",
                ("font/ttf", "static/sourcesanspro.6xKydSBYKcSV-LCoeQqfX1RYOo3i94_wlxdr.ttf")
            },
            {
                "https://fonts.gstatic.com/s/sourcesanspro/v13/6xKwdSBYKcSV-LCoeQqfX1RYOo3qPZZMkids18E.ttf",
                ("font/ttf", "static/sourcesanspro.6xKwdSBYKcSV-LCoeQqfX1RYOo3qPZZMkids18E.ttf")
            },
            {
                "https://fonts.gstatic.com/s/sourcesanspro/v13/6xKydSBYKcSV-LCoeQqfX1RYOo3i54rwlxdr.ttf",
                ("font/ttf", "static/sourcesanspro.6xKydSBYKcSV-LCoeQqfX1RYOo3i54rwlxdr.ttf")
            },
            {
                "https://fonts.gstatic.com/s/sourcesanspro/v13/6xKydSBYKcSV-LCoeQqfX1RYOo3ig4vwlxdr.ttf",
                ("font/ttf", "static/sourcesanspro.6xKydSBYKcSV-LCoeQqfX1RYOo3ig4vwlxdr.ttf")
            },
            {
                "https://fonts.gstatic.com/s/sourcesanspro/v13/6xKydSBYKcSV-LCoeQqfX1RYOo3iu4nwlxdr.ttf",
                ("font/ttf", "static/sourcesanspro.6xKydSBYKcSV-LCoeQqfX1RYOo3iu4nwlxdr.ttf")
            },
            {
                "https://rt-static.jalreto.com/reader/AlvoVex_Icon_32x32.png",
                ("image/png", "static/AlvoVex_Icon_32x32.png")
            },
            {
                "https://cdn.jsdelivr.net/npm/mathjax@3/es5/input/asciimath.js",
                ("application/javascript", "static/asciimath.js")
            },
            {
                "https://cdn.jsdelivr.net/npm/mathjax@3/es5/input/tex/extensions/noerrors.js",
                ("application/javascript", "static/noerrors.js")
            },
            {
                "https://cdn.jsdelivr.net/npm/mathjax@3/es5/mml-chtml.js",
                ("application/javascript", "static/mml-chtml.js")
            },
            {
                "https://cdn.jsdelivr.net/npm/mathjax@3/es5/tex-mml-chtml.js",
                ("application/javascript", "static/tex-mml-chtml.js")
            }
        };

        private INetworkAccessService _networkAccessService;
        private IContentNetworkService _contentNetworkService;
        private IOfflineService _offlineService;
        private IResourceService _resourceService;

        /// <summary>
        /// Set only when a ping outcome forces logout and never cleared, so every later ping is
        /// skipped and returns null.
        /// </summary>
        private bool _isLoggedOut;
        /// <summary>
        /// Single-slot semaphore held for the whole ping-and-refresh sequence.
        /// </summary>
        private readonly SemaphoreSlim _syncRoot = new SemaphoreSlim(1);

        /// <summary>
        /// Static, so every instance shares it; while true, URLs whose path contains
        /// "/rsspineitem/" bypass the offline cache.
        /// </summary>
        public static bool IsOnlineReading { get; set; }

        #endregion // Private fields

        #region .ctors

        #endregion // .ctors
        /// <summary>
        /// Each of the four service arguments is required. SessionId is stored as given, but a
        /// session refresh during a ping may replace it later.
        /// </summary>
        public BackendOperationService(long bookId, long epubId, string sessionId,
                                       INetworkAccessService networkAccessService, IContentNetworkService contentNetworkService,
                                       IOfflineService offlineService, IResourceService resourceService)
            : base(AlvoVex.Infrastructure.Settings.PlatformBaseAddress)
        {
            // Subscribe on connectivity changes
            Xamarin.Essentials.Connectivity.ConnectivityChanged += ConnectivityChanged;

            BookId = bookId;
            EpubId = epubId;
            SessionId = sessionId;

            this._networkAccessService = networkAccessService ?? throw new ArgumentNullException(nameof(networkAccessService));
            this._contentNetworkService = contentNetworkService ?? throw new ArgumentNullException(nameof(contentNetworkService));
            this._offlineService = offlineService ?? throw new ArgumentNullException(nameof(offlineService));
            this._resourceService = resourceService ?? throw new ArgumentNullException(nameof(resourceService));

            // Order matters: IsDynamicOfflineResource picks the first service whose CanHandle
            // accepts the request, and SyncDynamicOfflineResourceStorage syncs the services in
            // this order. Each service receives this instance.
            DynamicOfflineResourceServices = new List<IDynamicOfflineResourceService>
            {
                new BookmarksDynamicOfflineResourceService(this),
                new AnnotationsDynamicOfflineResourceService(this),
                new LocationhistoryDynamicOfflineResourceService(this),
                new FlashcardsDynamicOfflineResourceService(this),
            };
        }

        /// <summary>
        /// Syncs each dynamic store in list order and returns false at the first one that reports
        /// failure; the services after it are not synced in that call.
        /// </summary>
        public async Task<bool> SyncDynamicOfflineResourceStorage()
        {
            foreach (var dynamicOfflineResourceService in DynamicOfflineResourceServices)
            {
                if (!await dynamicOfflineResourceService.SyncStorage())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// First-match lookup. When no service accepts the request, the out value is null and the
        /// method returns false.
        /// </summary>
        private bool IsDynamicOfflineResource(BackendOperation backendOperation, out IDynamicOfflineResourceService dynamicOfflineResourceService)
        {
            dynamicOfflineResourceService = DynamicOfflineResourceServices.FirstOrDefault(s => s.CanHandle(backendOperation));
            return dynamicOfflineResourceService != null;
        }

        #region Properties

        public long BookId { get; private set; }
        public long EpubId { get; private set; }
        public string SessionId { get; private set; }
        private List<IDynamicOfflineResourceService> DynamicOfflineResourceServices { get; set; }

        #endregion // Properties

        #region Events

        public event EventHandler<BackToShelfEventArgs> OnLoggedOut;

        #endregion // Events

        #region Public methods

        /// <summary>
        /// Sends the operation over the network through the base class's ProcessRequestAsync. A
        /// thrown exception or a transport error becomes a NoNetwork result, while an HTTP error
        /// status from the server is passed through as FromNetwork.
        /// </summary>
        public async Task<OperationResult> LoadExternalResource(BackendOperation backendOperation)
        {
            try
            {
                var response = await ProcessRequestAsync(() =>
                {
                    // Request headers are copied without Content-Type, because that header has to
                    // go on the content instead.
                    var headers = new Dictionary<string, string>();
                    // For the platform host, the session cookie is written into the operation's
                    // own header map. This replaces any existing Cookie value, and the change
                    // stays on the object the caller passed in.
                    if (backendOperation.Url.Host.Equals(Settings.PLATFORM_HOST, StringComparison.OrdinalIgnoreCase))
                    {
                        backendOperation.Headers["Cookie"] = $"session_id={SessionId}";
                    }
                    foreach (var header in backendOperation.Headers)
                    {
                        // 415 status code if setting "Content-Type" header
                        // https://forums.xamarin.com/discussion/20188/cannot-overwrite-content-type-header-with-value-charset-utf-8
                        if (!header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            headers.Add(header.Key, header.Value);
                        }
                    }

                    var requestMessage = ComposeRequest(backendOperation.HttpMethod, backendOperation.Url, headers);
                    // A null body is sent as an empty stream, so every request carries content.
                    // MediaTypeHeaderValue.Parse throws on a malformed value, and the outer catch
                    // turns that into NoNetwork.
                    requestMessage.Content = new StreamContent(new MemoryStream(backendOperation.Body ?? new byte[0]));
                    if (backendOperation.Headers.TryGetValue("Content-Type", out var contentType))
                    {
                        requestMessage.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                    }
                    return requestMessage;
                }, true, authorizeRequest: IsRequestNeedAuthorization(backendOperation));

                OperationResult operationResult = new OperationResult { Status = OperationResultStatus.FromNetwork, Response = response.Response };
                // A transport-level error replaces the network reply with the same NoNetwork
                // result the catch block produces.
                if (response.Error?.Exception != null)
                {
                    operationResult = GetNoNetworkOperationResult();
                }
                return operationResult;
            }
            catch (Exception e)
            {
                _errorTrackerService.TrackError(new Exception(
                    $"Request send error for {backendOperation.HttpMethod} {backendOperation.Url}", e));
                return GetNoNetworkOperationResult();
            }
        }

        /// <summary>
        /// Looks the URL up in the offline store for this book. It returns (false, null) when
        /// online reading is on and the URL is page content, or when the stored content is empty.
        /// Otherwise it returns a 200 reply from cache, typed with the stored MIME type.
        /// </summary>
        private async Task<(bool, OperationResult)> TryLoadOfflineResource(BackendOperation backendOperation)
        {
            OperationResult result = null;
            if (IsOnlinePageContentUrl(backendOperation.Url))
            {
                return (false, null);
            }
            var content = await _offlineService.GetContent(BookId, backendOperation.Url);
            if (!content.IsEmpty())
            {
                result = new OperationResult
                {
                    Status = OperationResultStatus.FromCache,
                    Response = new HttpResponseMessage
                    {
                        StatusCode = HttpStatusCode.OK,
                        Content = new StreamContent(content.StreamContent)
                    }
                };
                result.Response.Content.Headers.ContentType = new MediaTypeHeaderValue(content.Metadata.MimeType);
            }
            return (result != null, result);
        }

        #region UrlHelper

        /// <summary>
        /// Substring match on the path, so "/x/rsspineitem/1" counts. IsRsSpineItemRequest instead
        /// compares whole path segments, ignoring case.
        /// </summary>
        private bool IsOnlinePageContentUrl(Uri uri)
        {
            return IsOnlineReading && uri.AbsolutePath.Contains("/rsspineitem/");
        }

        /// <summary>
        /// True only for platform-host URLs that carry a signed access key in the query or whose
        /// path starts with "/public/". IsRequestNeedAuthorization sends such requests without
        /// authorization.
        /// </summary>
        private bool IsAwsS3Request(Uri uri)
        {
            return uri.Host.Equals(Settings.PLATFORM_HOST, StringComparison.OrdinalIgnoreCase) &&
                   (uri.Query.Contains("AWSAccessKeyId") || uri.AbsolutePath.StartsWith("/public/", StringComparison.OrdinalIgnoreCase));
        }

        private bool IsRsSpineItemRequest(BackendOperation backendOperation)
        {
            // Example: "/api/RsSpineItem/5" splits into "", "api", "RsSpineItem" and "5", and
            // matches on the third part. "/rsspineitems/5" does not match.
            var parts = backendOperation.Url.AbsolutePath.Split("/");
            foreach (var part in parts)
            {
                if (part.Equals("rsspineitem", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Authorization is skipped for spine-item, ping and storage-style requests; every other
        /// request asks ProcessRequestAsync to authorize it.
        /// </summary>
        private bool IsRequestNeedAuthorization(BackendOperation backendOperation)
        {
            return !IsRsSpineItemRequest(backendOperation)
                && !IsPing(backendOperation)
                && !IsAwsS3Request(backendOperation.Url);
        }

        #endregion // UrlHelper

        /// <summary>
        /// Builds a GET to the ping endpoint for EpubId. The request reads SessionId when the
        /// factory runs, so the second ping after a refresh carries the new id.
        /// </summary>
        private async Task<NetworkResponse> ExecutePingRequest()
        {
            return await ProcessRequestAsync(() =>
            {
                // The ping authenticates with the session cookie alone, which is why it is sent
                // with authorizeRequest false.
                var request = new HttpRequestMessage(HttpMethod.Get,
                    new Uri(_networkService.BaseAddressUri, $"/api/v1/ping/{EpubId}/?time=1&type=epub&disableSessionTiming=true"))
                {
                    Headers = { { "Cookie", $"session_id={SessionId}" } },
                };
                return request;
            }, true, authorizeRequest: false);
        }

        /// <summary>
        /// Returns null without sending anything when this instance is logged out, has no session
        /// id, or sees no network access. Otherwise it returns the first ping's response, except
        /// that a refreshed ping with no reply replaces it so its error reaches the caller.
        /// </summary>
        private async Task<NetworkResponse> ExecutePingRequestIfPossible()
        {
            NetworkResponse response = null;
            if (!_isLoggedOut && !string.IsNullOrWhiteSpace(SessionId) && _networkAccessService.IsNetworkAccessible())
            {
                var locked = false;
                try
                {
                    // The semaphore serializes pings so two concurrent pings cannot both renew the
                    // session or raise OnLoggedOut twice. A waiting ping that enters after a logout
                    // sends nothing.
                    await _syncRoot.WaitAsync();
                    // Release is only called when WaitAsync completed, which this flag records.
                    locked = true;
                    // Re-checked after the wait, because another ping may have logged out while
                    // this one was blocked.
                    if (_isLoggedOut)
                    {
                        return null;
                    }
                    response = await ExecutePingRequest();
                    if (response.Response != null)
                    {
                        if (LoggedoutStatusCodes.Contains(response.Response.StatusCode))
                        {
                            _isLoggedOut = true;
                            OnLoggedOut?.Invoke(this, new BackToShelfEventArgs(BackToShelfEventArgs.ReasonType.LoggedOutStatusCode));
                        }
                        else if (SessionExpiredStatusCodes.Contains(response.Response.StatusCode))
                        {
                            // Session expired: a fresh session id is fetched for the book before
                            // one retry.
                            var mobileViewerResponse = await _contentNetworkService.GetMobileViewerResponse(BookId);
                            if (!mobileViewerResponse.IsErrorOccured())
                            {
                                // Stored before the retry so ExecutePingRequest and later platform
                                // requests in LoadExternalResource send the new cookie.
                                SessionId = mobileViewerResponse.Content.SessionId;
                                var nextResponse = await ExecutePingRequest();
                                // A transport error has no reply; it is handed to the caller,
                                // which reports it.
                                if (nextResponse.Response == null)
                                {
                                    response = nextResponse;
                                }
                                else if (LoggedoutStatusCodes.Contains(nextResponse.Response.StatusCode))
                                {
                                    _isLoggedOut = true;
                                    OnLoggedOut?.Invoke(this, new BackToShelfEventArgs(BackToShelfEventArgs.ReasonType.LoggedOutStatusCodeAfterSessionExpiredStatusCode));
                                }
                                else if (SessionExpiredStatusCodes.Contains(nextResponse.Response.StatusCode))
                                {
                                    _isLoggedOut = true;
                                    _errorTrackerService.TrackError(new HttpErrorException(HttpErrorException.HttpErrorExceptionSource.RefreshedSessionDoesNotWork, nextResponse.Response));
                                    OnLoggedOut?.Invoke(this, new BackToShelfEventArgs(BackToShelfEventArgs.ReasonType.SessionExpiredStatusCodeTwice));
                                }
                            }
                            else
                            {
                                // When the session cannot be refreshed, the instance logs out
                                // rather than keep pinging with the expired id.
                                _isLoggedOut = true;
                                OnLoggedOut?.Invoke(this, new BackToShelfEventArgs(BackToShelfEventArgs.ReasonType.MobileViewerResponseError));
                            }
                        }
                    }
                }
                finally
                {
                    if (locked)
                    {
                        _syncRoot.Release();
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Entry point for every request. Example for a downloaded book with no network: a URL that
        /// is not static, has no dynamic handler and is not cached gets NoNetwork. The step at the
        /// end then replaces that with a FakeSuccess empty 200 JSON reply.
        /// </summary>
        public async Task<OperationResult> Execute(BackendOperation backendOperation)
        {
            OperationResult result = new OperationResult
            {
                Response = NetworkOperationHelper.GetEmptyResponse("application/json", HttpStatusCode.OK),
                Status = OperationResultStatus.Unknown
            };
            // Read once, before any path runs, and used both in the ping branch and in the final
            // substitution.
            var isBookDownloaded = _offlineService.IsBookDownloaded(BookId);
            if (IsPing(backendOperation))
            {
                try
                {
                    // The default ping answer is a locally built fake. It becomes NoNetwork only
                    // when no ping was sent for a book that is not downloaded, or when the ping
                    // had a transport error. A downloaded book read offline therefore still gets
                    // the fake ping.
                    result = NetworkOperationHelper.GetFakePingResponse();
                    var response = await ExecutePingRequestIfPossible();
                    if ((response == null && !isBookDownloaded) || (response?.Error?.Exception != null))
                    {
                        result = GetNoNetworkOperationResult();
                        TrackException(response?.Error?.Exception);
                    }
                }
                catch (Exception e)
                {
                    result = GetNoNetworkOperationResult();
                    TrackException(e);
                }
            }
            else if (!TryGetStaticResource(backendOperation, out result))
            {
                if (IsDynamicOfflineResource(backendOperation, out var dynamicOfflineResourceService))
                {
                    try
                    {
                        result = await dynamicOfflineResourceService.Execute(backendOperation);
                    }
                    catch (Exception e)
                    {
                        _errorTrackerService.TrackError(new Exception(
                            $"{dynamicOfflineResourceService.GetType()} execute error for {backendOperation.HttpMethod} {backendOperation.Url}", e));
                        // Returns at once, so the downloaded-book substitution below does not
                        // apply to this failure.
                        return GetNoNetworkOperationResult();
                    }
                }
                else
                {
                    var (isSuccess, offlineResult) = await TryLoadOfflineResource(backendOperation);
                    // offlineResult is null when nothing is cached; it is then replaced by the
                    // network or NoNetwork result.
                    result = offlineResult;
                    if (!isSuccess)
                    {
                        if (_networkAccessService.IsNetworkAccessible())
                        {
                            result = await LoadExternalResource(backendOperation);
                        }
                        else
                        {
                            result = GetNoNetworkOperationResult();
                        }
                    }
                }
            }
            if (isBookDownloaded)
            {
                // A null result counts as failure. Pings are excluded so that their NoNetwork
                // result reaches the caller even for a downloaded book.
                if (result?.Response.IsSuccessStatusCode != true && !IsPing(backendOperation))
                {
                    result = new OperationResult
                    {
                        Status = OperationResultStatus.FakeSuccess,
                        Response = NetworkOperationHelper.GetEmptyResponse("application/json", HttpStatusCode.OK)
                    };
                }
            }
            return result;
        }

        #region Static resources

        /// <summary>
        /// Matches on the full absolute URI. A null resource path, or a resource the service cannot
        /// load, yields an empty body rather than a failure.
        /// </summary>
        private bool TryGetStaticResource(BackendOperation backendOperation, out OperationResult result)
        {
            result = null;
            if (staticResources.TryGetValue(backendOperation.Url.AbsoluteUri, out var staticResource))
            {
                var mime = staticResource.mime;
                var resourcePath = staticResource.resourcePath;
                var stream = resourcePath == null ? new MemoryStream(0) : (_resourceService.LoadResourceStream(resourcePath) ?? new MemoryStream(0));
                var response = new HttpResponseMessage
                {
                    StatusCode = HttpStatusCode.OK,
                    Content = new StreamContent(stream)
                };
                // Wildcard allow-origin header so the reader page can use these scripts and fonts
                // whatever origin it loads them from.
                response.Headers.Add("Access-Control-Allow-Origin", "*");
                response.Content.Headers.ContentType = new MediaTypeHeaderValue(mime);
                result = new OperationResult { Status = OperationResultStatus.StaticResource, Response = response };
            }

            return result != null;
        }

        #endregion // Static resources

        #endregion // Public methods

        #region Private methods

        #region Ping

        /// <summary>
        /// Case-sensitive prefix match on the path only; the host is not checked.
        /// </summary>
        private bool IsPing(BackendOperation backendOperation)
        {
            return backendOperation.Url.AbsolutePath.StartsWith("/api/v1/ping/");
        }

        #endregion // Ping

        #region OperationResult

        /// <summary>
        /// Builds a new result on each call, so callers never share a response object.
        /// </summary>
        private OperationResult GetNoNetworkOperationResult()
        {
            return new OperationResult
            {
                Status = OperationResultStatus.NoNetwork,
                Response = NetworkOperationHelper.GetNoNetworkResponse()
            };
        }

        #endregion // OperationResult

        /// <summary>
        /// A null exception is ignored. An AggregateException is flattened one level, and each of
        /// its inner exceptions is tracked separately.
        /// </summary>
        private void TrackException(Exception e)
        {
            if (e == null)
            {
                return;
            }
            if (e is AggregateException aggregateException)
            {
                foreach (var exception in aggregateException.InnerExceptions)
                {
                    _errorTrackerService.TrackError(exception);
                }
            }
            else
            {
                _errorTrackerService.TrackError(e);
            }
        }

        #endregion // Private methods

        #region IDisposable Support

        /// <summary>
        /// Detaches the handler the constructor attached, so the static Connectivity event no
        /// longer holds a reference to this instance.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribe from connectivity changes
            Xamarin.Essentials.Connectivity.ConnectivityChanged -= ConnectivityChanged;
        }

        #endregion // IDisposable Support

        #region Connectivity

        void ConnectivityChanged(object sender, Xamarin.Essentials.ConnectivityChangedEventArgs e)
        {
        }

        #endregion // Connectivity
    }
}
