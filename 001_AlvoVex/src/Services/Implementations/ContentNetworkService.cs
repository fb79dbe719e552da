/*
 * Talks to the platform's HTTP API for reading books online and offline. It opens a viewer session
 * and fetches the reader page, registers the device, and creates, polls and closes offline
 * sessions. It also downloads single content files. Every call builds its request through a
 * factory delegate that is handed to the inherited ProcessRequestAsync. Each method returns a
 * NetworkResponse carrying either Content or an error copied from the step that failed, and
 * multi-step flows stop at the first failed step so later requests never run on a failed result.
 * Request paths come from the nested Methods class, and JSON bodies from nested request types
 * serialized with JsonConvertHelper.
 */
using AlvoVex.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using System.Linq;
using AlvoVex.Helpers;
using System.Globalization;
using Xamarin.Essentials.Interfaces;
using AlvoVex.Models.Infrastructure;

namespace AlvoVex.Services.Implementations
{
    /// <summary>
    /// Passes Settings.PlatformBaseAddress to BaseService; the paths built by Methods are relative
    /// and are sent through that base, while reader and content URLs may come from the server or
    /// the caller.
    /// </summary>
    public class ContentNetworkService : BaseService, IContentNetworkService
    {
        #region -- Private helpers --
        /// <summary>
        /// Used only to start the trace for opening a book online; offline download traces are
        /// passed in by the caller instead.
        /// </summary>
        IPerformanceMonitoringService _perfomanceMonitoringService;
        /// <summary>
        /// Source of the stored device UUID sent when this device is registered.
        /// </summary>
        IDeviceInfoService _deviceInfoService;
        #endregion

        #region -- Public helpers --
        public ContentNetworkService(IPerformanceMonitoringService performanceMonitoringService, IDeviceInfoService deviceInfoService)
            : base(Settings.PlatformBaseAddress)
        {
            // Both dependencies are checked here, so a missing registration fails at construction
            // instead of at the first request.
            _perfomanceMonitoringService = performanceMonitoringService ?? throw new ArgumentNullException(nameof(performanceMonitoringService));
            _deviceInfoService = deviceInfoService ?? throw new ArgumentNullException(nameof(deviceInfoService));
        }

        /// <summary>
        /// Single GET for the viewer session of an owned book; GetMobileViewerModel builds on its
        /// result.
        /// </summary>
        public async Task<NetworkResponse<MobileViewerResponse>> GetMobileViewerResponse(long platformOwnedBookId)
        {
            // A factory rather than a ready message: an HttpRequestMessage can be sent only once,
            // so ProcessRequestAsync is given a way to build a fresh one whenever it needs it.
            Func<HttpRequestMessage> creator = () => { return ComposeRequest(HttpMethod.Get, Methods.GetMobileViewer(platformOwnedBookId)); };
            var response = await ProcessRequestAsync<MobileViewerResponse>(creator);
            return response;
        }

        /// <summary>
        /// Two-step flow: the viewer session, then the reader page at the URL the session names. On
        /// success the model holds the session fields, the page HTML and the start URL; otherwise
        /// Content stays null and the error of the failing step is copied into the result.
        /// </summary>
        public async Task<NetworkResponse<MobileViewerModel>> GetMobileViewerModel(long platformOwnedBookId, bool tracePerformance)
        {
            NetworkResponse<MobileViewerModel> result = new NetworkResponse<MobileViewerModel>();
            // With tracePerformance false the trace is null, and every ?. call on it below does
            // nothing.
            var performanceTrace = tracePerformance ? _perfomanceMonitoringService.StartTrace(PerformanceTraceName.BookOpenOnline) : null;

            var viewerSessionResponse = await GetMobileViewerResponse(platformOwnedBookId);
            // The metric is recorded whether or not the session request failed.
            performanceTrace?.PutMetric(PerformanceMetricName.GetMobileViewerResponse);
            if (!viewerSessionResponse.IsErrorOccured())
            {
                var mobileViewerResponse = viewerSessionResponse.Content!;
                var mobileViewerModel = new MobileViewerModel
                {
                    SessionId = mobileViewerResponse.SessionId,
                    CSRFToken = mobileViewerResponse.CsrfToken,
                    EpubId = mobileViewerResponse.EpubId,
                    IsValidOfflineSession = mobileViewerResponse.IsValidOfflineSession,
                };
                // The CSRF token is saved in app preferences as soon as the session succeeds, so
                // it stays saved even if the reader page request below fails.
                DependencyService.Resolve<Xamarin.Essentials.Interfaces.IPreferences>().Set(PreferencesConstants.CSRFTokenKey, mobileViewerModel.CSRFToken);
                // The reader URL comes from the server response, not from Methods.
                Func<HttpRequestMessage> creator = () => { return ComposeRequest(HttpMethod.Get, mobileViewerResponse.ReaderUrl); };
                // Unlike the session request, this call passes the trial and subscription flags to
                // ProcessRequestAsync.
                var readerPageResponse = await ProcessRequestAsync(creator, shouldCheckTrialPeriod: true, shouldCheckSubscriptionPeriod: true);
                if (!readerPageResponse.IsErrorOccured())
                {
                    // The whole reader page is read as one HTML string and kept in the model.
                    var htmlValue = await readerPageResponse.Response!.Content.ReadAsStringAsync();
                    mobileViewerModel.IndexHTMLBody = htmlValue;
                    mobileViewerModel.RedirectUrl = Settings.GetOnlineReaderStartUrl(mobileViewerResponse.ReaderUrl);
                    performanceTrace?.PutMetric(PerformanceMetricName.GetMobileViewerModel);
                    result.Content = mobileViewerModel;
                }
                else
                {
                    await result.SetFromNetworkResponse(readerPageResponse);
                }

            }
            else
            {
                await result.SetFromNetworkResponse(viewerSessionResponse);
            }

            // Trace ownership: on success it moves into the model and keeps running for the caller
            // to stop; on any failure it is stopped here so no trace is left open.
            if (result.Content is not null)
            {
                result.Content.Performance = performanceTrace;
            }
            else
            {
                performanceTrace?.Stop();
            }

            return result;
        }

        /// <summary>
        /// Registers this device by POSTing its stored UUID together with the device name from
        /// Xamarin.Essentials.
        /// </summary>
        public async Task<NetworkResponse<DeviceInfoResponse>> SendDeviceInfo()
        {
            // Read once, outside the factory, so every message the factory builds carries the same
            // UUID; it is an empty string if DeviceInfoService.SetDeviceUuid has never stored one.
            var deviceUuid = _deviceInfoService.GetDeviceUuid();

            Func<HttpRequestMessage> creator = () =>
            {
                var message = ComposeRequest(HttpMethod.Post, Methods.SendDeviceInfo());
                var json = DeviceInfoRequestBody.GetJSONRepresentation(deviceUuid, Xamarin.Essentials.DeviceInfo.Name);
                // The JSON:API media type is set on the body, as in every POST and PATCH call in
                // this class.
                message.Content = new StringContent(json, Encoding.UTF8, "application/vnd.api+json");
                return message;
            };
            var response = await ProcessRequestAsync<DeviceInfoResponse>(creator);
            return response;
        }

        /// <summary>
        /// Offline flow: create an offline session for the book, then poll until its download links
        /// exist. performanceTrace is dereferenced without a null check once the session succeeds,
        /// so callers must pass a trace. deviceInfoId goes into the body as the device relationship
        /// id.
        /// </summary>
        public async Task<NetworkResponse<OfflineResponse>> GetOfflineUrlsForBook(long platformOwnedBookId, IPerformanceTrace performanceTrace, string? deviceInfoId)
        {
            var result = new NetworkResponse<OfflineResponse>();
            Func<HttpRequestMessage> creator = () =>
            {
                var message = ComposeRequest(HttpMethod.Post, Methods.OfflineSession);
                var json = OfflineSession.GetJSONRepresentation(platformOwnedBookId, deviceInfoId);
                message.Content = new StringContent(json, Encoding.UTF8, "application/vnd.api+json");
                return message;
            };

            // Unlike the other typed calls, this one passes false as an extra argument to
            // ProcessRequestAsync.
            var offlineSessionResponse = await ProcessRequestAsync<OfflineSessionResponse>(creator, false);

            if (!offlineSessionResponse.IsErrorOccured())
            {
                var offlineContent = offlineSessionResponse.Content!;
                var offlineSessionId = offlineContent.Data.Id;
                // The epub id arrives as a string under the "epub" relationship; a missing key
                // throws KeyNotFoundException and a non-numeric id throws FormatException, and
                // neither is caught here.
                var epubId = long.Parse(offlineContent.Data.Relationships["epub"].Data.Id);
                var readerUrl = offlineContent.Data.Attributes.ReaderUrl;
                performanceTrace.PutMetric(PerformanceMetricName.OfflineSessionResponse);
                // Polling can take about half a minute; the ids and reader URL read above reach
                // the result only if it ends with links.
                var urlsResponse = await GetOfflineUrlsList(offlineSessionId);
                if (!urlsResponse.IsErrorOccured())
                {
                    performanceTrace.PutMetric(PerformanceMetricName.OfflineSessionUrls);
                    result.Content = new OfflineResponse()
                    {
                        OfflineSessionId = offlineSessionId,
                        OfflineUrls = urlsResponse.Content!,
                        EpubId = epubId,
                        ReaderUrl = readerUrl,
                    };
                }
                else
                {
                    await result.SetFromNetworkResponse(urlsResponse);
                }
            }
            else
            {
                // When session creation fails, no polling happens and Content stays null.
                await result.SetFromNetworkResponse(offlineSessionResponse);
            }

            return result;
        }

        /// <summary>
        /// Polls once per second for at most 30 attempts, so roughly 30 seconds plus request time.
        /// It stops as soon as the list is non-empty. If no attempt returns links, the result
        /// carries an error.
        /// </summary>
        async Task<NetworkResponse<List<OfflineUrl>>> GetOfflineUrlsList(long offlineSessionId)
        {
            // i counts completed waits, not requests, so it grows only after a one-second delay.
            var i = 0;
            var isFinished = false;

            var result = new NetworkResponse<List<OfflineUrl>>();
            while (!isFinished && i < 30) // Poll for up to 30 seconds
            {
                Func<HttpRequestMessage> creator = () => { return ComposeRequest(HttpMethod.Get, Methods.OfflineDownloadGet(offlineSessionId)); };
                var offlineUrlsResponse = await ProcessRequestAsync<OfflineUrls>(creator);
                if (!offlineUrlsResponse.IsErrorOccured())
                {
                    // Success needs a non-empty list; an empty list counts as not ready yet and
                    // leads to another wait.
                    isFinished = offlineUrlsResponse.Content!.Data.Attributes.OfflineUrls.Count() > 0;
                    if (isFinished)
                    {
                        result.Content = offlineUrlsResponse.Content.Data.Attributes.OfflineUrls;
                        // Clears any error left by an earlier failed attempt, so the caller sees a
                        // clean success.
                        result.Error = null;
                    }
                }
                else
                {
                    // A failed attempt does not end the loop. Polling continues, and a later
                    // attempt that returns links clears this error.
                    await result.SetFromNetworkResponse(offlineUrlsResponse);
                }
                if (!isFinished)
                {
                    // Example: if every attempt fails or comes back empty, attempt 30 is still
                    // followed by a delay that lifts i to 30, and the loop then exits without a
                    // 31st request.
                    await Task.Delay(1000);
                    i++;
                }
            }

            // The generic message is used only when no attempt failed with its own error;
            // otherwise the error copied from a failed attempt stays in the result.
            if (!isFinished && !result.IsErrorOccured())
            {
                result.Error = new NetworkErrorModel { Message = "Offline urls list is empty or wasn't generated" };
            }

            return result;
        }

        /// <summary>
        /// A relative URL resolves against the platform address. The response stream is handed to
        /// the caller, who must dispose it.
        /// </summary>
        public async Task<NetworkResponse<NetworkOfflineContent>> GetContent(string url)
        {
            // Content is set even on error, in which case it is an empty NetworkOfflineContent
            // with no stream, so the error has to be checked before the stream is used.
            var result = new NetworkResponse<NetworkOfflineContent>();
            var content = new NetworkOfflineContent();
            Func<HttpRequestMessage> creator = () => { return ComposeRequest(HttpMethod.Get, url); };
            var contentResponse = await ProcessRequestAsync(creator, shouldCheckTrialPeriod: true, shouldCheckSubscriptionPeriod: true);
            if (!contentResponse.IsErrorOccured())
            {
                content.Content = await contentResponse.Response!.Content.ReadAsStreamAsync();
                // Path keeps the URL exactly as passed in, relative or absolute, so callers can
                // match the stream to the address they asked for.
                content.Path = url;
                content.ContentType = contentResponse.Response!.Content.Headers.ContentType;
            }
            else
            {
                await result.SetFromNetworkResponse(contentResponse);
            }

            result.Content = content;
            return result;
        }

        /// <summary>
        /// Closes an offline session by PATCHing it inactive with an end time of now; the id
        /// appears both in the path and in the body.
        /// </summary>
        public async Task<NetworkResponse> InvalidateOfflineSession(long offlineSessionId)
        {
            Func<HttpRequestMessage> creator = () =>
            {
                var message = ComposeRequest(HttpMethod.Patch, Methods.OfflineSessionPatch(offlineSessionId));
                // The body, timestamp included, is rebuilt each time the factory runs.
                var json = OfflineSessionPatchRequestBody.GetJSONRepresentation(offlineSessionId);
                message.Content = new StringContent(json, Encoding.UTF8, "application/vnd.api+json");
                return message;
            };

            var response = await ProcessRequestAsync(creator, shouldCheckTrialPeriod: true, shouldCheckSubscriptionPeriod: true);
            return response;
        }

        /// <summary>
        /// Lists the still active offline sessions of one owned book, each with its device
        /// relationship.
        /// </summary>
        public async Task<NetworkResponse<ActiveOfflineSession>> GetActiveSessions(long platformOwnedBookId)
        {
            Func<HttpRequestMessage> creator = () => { return ComposeRequest(HttpMethod.Get, Methods.ActiveOfflineSessions(platformOwnedBookId)); };
            var response = await ProcessRequestAsync<ActiveOfflineSession>(creator);
            return response;
        }

        /// <summary>
        /// Fetches one registered device by the id the server assigned to it.
        /// </summary>
        public async Task<NetworkResponse<DeviceInfoResponse>> GetDeviceInfo(string deviceInfoId)
        {
            Func<HttpRequestMessage> creator = () => { return ComposeRequest(HttpMethod.Get, Methods.GetDeviceInfo(deviceInfoId)); };
            var response = await ProcessRequestAsync<DeviceInfoResponse>(creator);
            return response;
        }

        /// <summary>
        /// Request body for creating an offline session: a type, the owned book id and a device
        /// relationship.
        /// </summary>
        class OfflineSession
        {
            [JsonProperty("data")]
            public Content Data { get; set; }

            public class Content
            {
                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonProperty("attributes")]
                public AttributesContent Attributes { get; set; }

                [JsonProperty("relationships")]
                public Relationships Relationship { get; set; }

                public class AttributesContent
                {
                    [JsonProperty("owned_book_id")]
                    public long OwnedBookId { get; set; }
                }

                public class Relationships
                {
                    [JsonProperty("device_info")]
                    public DeviceInfo DeviceInfoProperty { get; set; }

                    public class DeviceInfo
                    {
                        [JsonProperty("data")]
                        public DeviceInfoData Data { get; set; }
                    }

                    public class DeviceInfoData
                    {
                        [JsonProperty("type")]
                        public string Type { get; set; }

                        [JsonProperty("id")]
                        public string Id { get; set; }
                    }
                }
            }

            /// <summary>
            /// deviceInfoId is sent as the DeviceInfo relationship id. A null value is passed
            /// through as is.
            /// </summary>
            public static string GetJSONRepresentation(long bookId, string? deviceInfoId)
            {
                // Serialized shape: data.type "OfflineSession", data.attributes.owned_book_id, and
                // data.relationships.device_info.data with type "DeviceInfo" and the given id.
                var request = new OfflineSession
                {
                    Data = new OfflineSession.Content
                    {
                        Type = "OfflineSession",
                        Attributes = new OfflineSession.Content.AttributesContent
                        {
                            OwnedBookId = bookId,
                        },
                        Relationship = new OfflineSession.Content.Relationships
                        {
                            DeviceInfoProperty = new OfflineSession.Content.Relationships.DeviceInfo
                            {
                                Data = new OfflineSession.Content.Relationships.DeviceInfoData
                                {
                                    Type = "DeviceInfo",
                                    Id = deviceInfoId,
                                }
                            }
                        }
                    }
                };

                var json = JsonConvertHelper.SerializeObject(request);
                return json;
            }
        }

        /// <summary>
        /// Response to session creation; only the id, reader_url and the relationships map are read
        /// from it.
        /// </summary>
        class OfflineSessionResponse
        {
            [JsonProperty("data")]
            public Content Data { get; set; }

            public class Content
            {
                [JsonProperty("id")]
                public long Id { get; set; }

                [JsonProperty("attributes")]
                public OfflineSessionAttributes Attributes { get; set; }

                /// <summary>
                /// Keyed by relationship name; GetOfflineUrlsForBook reads the "epub" entry.
                /// </summary>
                [JsonProperty("relationships")]
                public Dictionary<string, RelationshipNetworkModel> Relationships { get; set; }

                public class OfflineSessionAttributes
                {
                    [JsonProperty("reader_url")]
                    public string ReaderUrl { get; set; }
                }
            }
        }

        /// <summary>
        /// PATCH body that marks one offline session inactive.
        /// </summary>
        class OfflineSessionPatchRequestBody
        {
            [JsonProperty("data")]
            public PatchData Data { get; set; }

            public class PatchData
            {
                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonProperty("id")]
                public long Id { get; set; }

                [JsonProperty("attributes")]
                public AttributesContent Attributes { get; set; }

                public class AttributesContent
                {
                    [JsonProperty("active")]
                    public bool Active { get; set; }

                    [JsonProperty("endDate")]
                    public string EndDate { get; set; }
                }
            }

            public static string GetJSONRepresentation(long offlineSessionId)
            {
                // EndDate uses the "s" pattern (yyyy-MM-ddTHH:mm:ss) on UTC time with the
                // invariant culture, so the text does not depend on the device locale; it carries
                // no zone offset.
                var request = new OfflineSessionPatchRequestBody
                {
                    Data = new PatchData
                    {
                        Type = "OfflineSession",
                        Id = offlineSessionId,
                        Attributes = new PatchData.AttributesContent
                        {
                            Active = false,
                            EndDate = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture),
                        }
                    }
                };

                var json = JsonConvertHelper.SerializeObject(request);
                return json;
            }
        }

        /// <summary>
        /// POST body for device registration.
        /// </summary>
        class DeviceInfoRequestBody
        {
            [JsonProperty("data")]
            public Data DeviceData { get; set; }

            public class Attributes
            {
                [JsonProperty("device_uuid")]
                public string DeviceUuid { get; set; }

                [JsonProperty("description")]
                public string Description { get; set; }

                [JsonProperty("nth_of_kind")]
                public long NthOfKind { get; set; }
            }

            public class Data
            {
                [JsonProperty("attributes")]
                public Attributes Attributes { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }
            }

            /// <summary>
            /// Builds data.type "DeviceInfo" with device_uuid and description attributes.
            /// </summary>
            public static string GetJSONRepresentation(string deviceUuid, string deviceDescription)
            {
                var request = new DeviceInfoRequestBody
                {
                    DeviceData = new Data
                    {
                        Type = "DeviceInfo",
                        Attributes = new Attributes
                        {
                            DeviceUuid = deviceUuid,
                            Description = deviceDescription
                        }
                    }
                };

                var json = JsonConvertHelper.SerializeObject(request);
                return json;
            }
        }
        /// <summary>
        /// Public because it is the typed content of GetActiveSessions' result; data is a list with
        /// one entry per active session.
        /// </summary>
        public class ActiveOfflineSession
        {
            [JsonProperty("data")]
            public List<CommonData> RelationshipsData { get; set; }

            public class CommonData
            {
                [JsonProperty("relationships")]
                public Relationships RelationshipsData { get; set; }

                public class Relationships
                {
                    [JsonProperty("device_info")]
                    public DeviceInfo DeviceInfoData { get; set; }

                    public class DeviceInfo
                    {
                        [JsonProperty("data")]
                        public DeviceInfoData Data { get; set; }

                        public class DeviceInfoData
                        {
                            [JsonProperty("type")]
                            public string Type { get; set; }

                            [JsonProperty("id")]
                            public string Id { get; set; }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Response for device registration and lookup; ids here are strings, while offline session
        /// ids are parsed as longs.
        /// </summary>
        public class DeviceInfoResponse
        {
            [JsonProperty("data")]
            public DeviceInfoResponseData DeviceInfoData { get; set; }

            public class DeviceInfoResponseData
            {
                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("attributes")]
                public Attributes Attributes { get; set; }

                [JsonProperty("relationships")]
                public Relationships Relationships { get; set; }
            }

            public class Attributes
            {
                [JsonProperty("device_uuid")]
                public string DeviceUuid { get; set; }

                [JsonProperty("description")]
                public string Description { get; set; }

                /// <summary>
                /// Nullable, so a missing or null value in the response is read as null.
                /// </summary>
                [JsonProperty("nth_of_kind")]
                public long? NthOfKind { get; set; }

                [JsonProperty("date_created")]
                public DateTime DateCreated { get; set; }
            }

            public class Data
            {
                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }
            }

            public class User
            {
                [JsonProperty("data")]
                public Data Data { get; set; }
            }

            public class Relationships
            {
                [JsonProperty("user")]
                public User User { get; set; }
            }
        }

        /// <summary>
        /// Relative endpoint paths, each built from the ids passed in.
        /// </summary>
        class Methods
        {
            public static string GetMobileViewer(long bookId) => $"mobile-viewer/ownedbook/{bookId}";

            public static string Shelf(string email) => $"services/user-subs?page_size=1000&user_email={email}";

            public static string OfflineSession => "api/offline-session/";

            #region Offline Session Patch
            /// <summary>
            /// Example: OfflineSessionPatch(42) and OfflineDownloadGet(42) both give
            /// "api/offline-session/42/"; only the HTTP method tells patching from polling.
            /// </summary>
            public static string OfflineSessionPatch(long offlineSessionId) => $"api/offline-session/{offlineSessionId}/";
            #endregion

            #region Offline Session GET
            public static string OfflineDownloadGet(long offlineSessionId) => $"api/offline-session/{offlineSessionId}/";
            #endregion

            #region Active Offline Session GET
            /// <summary>
            /// Example: ActiveOfflineSessions(7) gives
            /// "api/offline-session/?owned_book_id=7&amp;active=true".
            /// </summary>
            public static string ActiveOfflineSessions(long platformOwnedBookId) => $"api/offline-session/?owned_book_id={platformOwnedBookId}&active=true";
            #endregion

            #region Device Info Post
            public static string SendDeviceInfo() => $"api/device-info/";
            #endregion

            #region Device Info GET
            public static string GetDeviceInfo(string deviceInfoId) => $"api/device-info/{deviceInfoId}/";
            #endregion
        }
        #endregion
    }
}
