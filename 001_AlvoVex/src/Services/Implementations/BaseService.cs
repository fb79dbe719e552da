/*
 * Sends HTTP requests for derived service classes through a network service bound to one base
 * address, adding a referrer and, for HTTPS calls to the two known hosts, a bearer token read from
 * preferences. ProcessRequestAsync builds each request from a caller-supplied factory and, on a
 * failed status, either shows the subscription-expired alert, refreshes the token and resends
 * once, or records the HTTP error. A refresh refused with 403, or a resend still read as expired
 * sign-in, signs the user out on the main thread and returns to the login page. Exceptions raised
 * while sending are stored on the returned response instead of thrown, and ShouldTrackException
 * decides which failures reach the error tracker.
 */
using Microsoft.AppCenter.Crashes;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Exceptions;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Services.Interfaces;
using AlvoVex.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Threading.Tasks;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;

namespace AlvoVex.Services.Implementations
{
    /// <summary>
    /// Pairs an outcome status with the raw HTTP response it came from.
    /// </summary>
    public class OperationResult
    {
        public OperationResultStatus Status { get; set; }

        public HttpResponseMessage Response { get; set; }
    }

    public class BaseService
    {
        protected INetworkService _networkService;

        protected IErrorTrackerService _errorTrackerService;

        protected IMessagingCenterService _messagingCenterService;

        /// <summary>
        /// Each service instance resolves its own network service with the named baseAddress
        /// argument, so relative paths in ComposeRequest and the default referrer resolve against
        /// this address.
        /// </summary>
        public BaseService(string baseAddress)
        {
            _networkService = AppContainer.Resolve<INetworkService>(("baseAddress", baseAddress));
            _errorTrackerService = AppContainer.Resolve<IErrorTrackerService>();
            _messagingCenterService = AppContainer.Resolve<IMessagingCenterService>();
        }

        protected HttpRequestMessage ComposeRequest(HttpMethod method, string path, Dictionary<string, string> headers = null)
        {
            return ComposeRequest(method, new Uri(_networkService.BaseAddressUri, path), headers);
        }

        protected HttpRequestMessage ComposeRequest(HttpMethod method, Uri uri, Dictionary<string, string> headers = null)
        {
            var request = new HttpRequestMessage(method, uri);
            if (headers != null)
            {
                //Exclude the content type header. .Net doesn't allow us to set it outside the
                //content type. Otherwise, it throws an exception.
                foreach (var header in headers
                    .Where(h => !h.Key.Equals("content-type", StringComparison.OrdinalIgnoreCase)))
                {
                    // A header the request collection rejects is reported with its name and
                    // skipped; the remaining headers are still added and the request is returned.
                    try
                    {
                        // Headers.Add validates the name and value, throwing for content headers
                        // such as Content-Length or for malformed values, which is why each add is
                        // guarded separately.
                        request.Headers.Add(header.Key, header.Value);
                    }
                    catch (Exception ex)
                    {
                        _errorTrackerService.TrackError(ex, new Dictionary<CrashProperty, object>
                        {
                            { CrashProperty.HeaderName, header.Key },
                        });
                    }
                }
            }
            return request;
        }

        /// <summary>
        /// Signs the user out and shows the login page; it may run several times if several
        /// requests fail together.
        /// </summary>
        private void AskForRelogin()
        {
            // Replacing MainPage and showing an alert are UI work, and this method is reached
            // after awaits that may have resumed on a background thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Downloads are stopped before preferences are cleared, presumably so none keeps
                // running with the signed-out session; they are paused, not suspended.
                AppContainer.Resolve<IDownloadManager>().StopAllDownloads(isSuspending: false);
                _messagingCenterService.SignOut();

                AppContainer.Resolve<IAnalyticsService>().LogEvent(AnalyticsEvent.logout);

                // Preferences, including the stored JWT, are cleared before the login page is
                // created, so later requests build without an Authorization header.
                PreferencesHelper.ClearPreferencesAfterLogout();
                Application.Current.MainPage = new NavigationPage(new LoginPage(true));
                _messagingCenterService.ShowAlert(new AlertModel
                {
                    Title = Resources.StringResources.LoginRequiredTitle,
                    Text = Resources.StringResources.LoginRequiredMessage,
                    Mode = AlertModel.ModeType.Single,
                    Type = AlertModel.AlertyType.LogInRequired
                });
            });
        }

        private bool IsHttpUri(Uri uri)
        {
            // Only the scheme is checked; "HTTPS" matches as well as "https".
            return uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) || uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsPlatformOrAlvovexHost(string host)
        {
            // Only the host is compared, ignoring case, so port and path play no part in the
            // decision.
            return host.Equals(Settings.PLATFORM_HOST, StringComparison.InvariantCultureIgnoreCase)
                || host.Equals(Settings.ALVOVEX_HOST, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The factory is called anew for each send because an HttpRequestMessage can be sent only
        /// once; the resend after a token refresh depends on this.
        /// </summary>
        private HttpRequestMessage GetAuthenticatedRequest(Func<HttpRequestMessage> requestFactory, bool authorizeRequest = true)
        {
            var request = requestFactory();
            // A referrer the factory already set is kept; otherwise the base address is used.
            if (request.Headers.Referrer == null)
            {
                request.Headers.Referrer = _networkService.BaseAddressUri;
            }

            if (authorizeRequest)
            {
                var isHttpUri = IsHttpUri(request.RequestUri);

                // For a non-HTTP scheme the base address's host and scheme decide authorization,
                // so such a request on a known HTTPS base still gets the token.
                var host = isHttpUri ? request.RequestUri.Host : _networkService.BaseAddressUri.Host;
                var scheme = isHttpUri ? request.RequestUri.Scheme : _networkService.BaseAddressUri.Scheme;

                // Only authorize HTTPS requests made to the known platform hosts
                if (IsPlatformOrAlvovexHost(host) && scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The empty default means a missing token, like a whitespace-only one, leaves
                    // the request without an Authorization header rather than sending "Bearer "
                    // alone.
                    var jwt = AppContainer.Resolve<IPreferences>().Get(PreferencesConstants.JWTTokenKey, string.Empty);
                    if (!string.IsNullOrWhiteSpace(jwt))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
                    }
                }
            }

            return request;
        }

        /// <summary>
        /// With shouldCheckTrialPeriod or shouldCheckSubscriptionPeriod set, a refusal for a lapsed
        /// trial or subscription shows the "Subscription expired" alert and the call ends in error.
        /// </summary>
        protected async Task<NetworkResponse> ProcessRequestAsync(Func<HttpRequestMessage> requestFactory, bool autoRefreshAuthenticationOnForbidden = true, bool authorizeRequest = true, bool shouldCheckTrialPeriod = false, bool shouldCheckSubscriptionPeriod = false)
        {
            var networkResponse = new NetworkResponse();
            try
            {
                // The response is stored before its status is inspected, since the period and
                // expiry checks below read from it.
                await networkResponse.SetResponse(await _networkService.Send(GetAuthenticatedRequest(requestFactory, authorizeRequest)));

                // A success status returns straight away with nothing tracked.
                if (!networkResponse.Response.IsSuccessStatusCode)
                {
                    // A lapsed trial or subscription is refused with 401/403 as well, but it is no
                    // expired sign-in: no token refresh, no sign-out.
                    if (IsPeriodExpired(networkResponse, shouldCheckTrialPeriod, shouldCheckSubscriptionPeriod))
                    {
                        // No error is tracked here; the caller still receives the failed response.
                        ShowSubscriptionExpiredAlert();
                    }
                    // Tries to refresh the token if forbidden
                    else if (networkResponse.IsAuthenticationExpired()
                        && autoRefreshAuthenticationOnForbidden
                        && authorizeRequest)
                    {
                        // Refresh is tried only when the response reads as expired sign-in, the
                        // caller allows it and the request carried authorization; any other
                        // failure falls through to the general tracking branch.
                        var authenticationService = AppContainer.Resolve<IAuthenticationService>();
                        var refreshTokenStatus = await authenticationService.RefreshAuthToken();
                        if (refreshTokenStatus.IsErrorOccured())
                        {
                            // Only a 403 from the refresh signs the user out; other refresh
                            // failures, such as network errors or 5xx, return the original failed
                            // response with nothing tracked and no sign-out.
                            if (refreshTokenStatus.Response?.StatusCode == HttpStatusCode.Forbidden)
                            {
                                TrackHttpError(networkResponse, HttpErrorException.HttpErrorExceptionSource.ServerFailedToRefreshToken);
                                AskForRelogin();
                            }
                        }
                        else
                        {
                            // Rebuilding the request reads the JWT preference again; the default
                            // authorizeRequest of true matches, since this branch needs it.
                            await networkResponse.SetResponse(await _networkService.Send(GetAuthenticatedRequest(requestFactory)));
                            // There is a single retry: a second expired-sign-in answer leads to
                            // relogin, not another refresh.
                            if (!networkResponse.Response.IsSuccessStatusCode)
                            {
                                if (IsPeriodExpired(networkResponse, shouldCheckTrialPeriod, shouldCheckSubscriptionPeriod))
                                {
                                    ShowSubscriptionExpiredAlert();
                                }
                                else if (networkResponse.IsAuthenticationExpired())
                                {
                                    TrackHttpError(networkResponse, HttpErrorException.HttpErrorExceptionSource.RefreshedAuthTokenDoesNotWork);
                                    AskForRelogin();
                                }
                                else
                                {
                                    // A resend that fails for any other reason is tracked as
                                    // general and returned as is.
                                    TrackHttpError(networkResponse, HttpErrorException.HttpErrorExceptionSource.General);
                                }
                            }
                        }
                    }
                    else
                    {
                        TrackHttpError(networkResponse, HttpErrorException.HttpErrorExceptionSource.General);
                    }
                }
            }
            catch (Exception ex)
            {
                // Callers see the failure on the response rather than through a thrown exception,
                // whether or not it is tracked.
                networkResponse.SetException(ex);
                if (ShouldTrackException(ex))
                {
                    _errorTrackerService.TrackError(ex);
                }
            }
            // Returned on every path, including after a sign-out has been queued.
            return networkResponse;
        }

        /// <summary>
        /// The server names a lapsed period in the JSON:API error detail: "trial_expired" or
        /// "subscription_expired". Each is only looked for when its check is asked for.
        /// </summary>
        private bool IsPeriodExpired(NetworkResponse response, bool shouldCheckTrialPeriod, bool shouldCheckSubscriptionPeriod)
        {
            // With both flags false this is always false, so the period branches never apply. With
            // only the trial check set, a "subscription_expired" detail yields false and the
            // refusal goes on to the sign-in handling.
            return (shouldCheckTrialPeriod && response.IsErrorDetailOccured("trial_expired"))
                || (shouldCheckSubscriptionPeriod && response.IsErrorDetailOccured("subscription_expired"));
        }

        private void ShowSubscriptionExpiredAlert()
        {
            // Single mode with its own type: many content requests refused at once show one alert.
            _messagingCenterService.ShowAlert(new AlertModel
            {
                Title = Resources.StringResources.SubscriptionExpiredTitle,
                Text = Resources.StringResources.SubscriptionExpiredMessage,
                Mode = AlertModel.ModeType.Single,
                Type = AlertModel.AlertyType.SubscriptionExpired
            });
        }

        /// <summary>
        /// Filters out failures that are expected or not caused by the app, so they are not
        /// recorded as crashes.
        /// </summary>
        private bool ShouldTrackException(Exception exception)
        {
            // Remove untrackable exceptions
            if (exception is TaskCanceledException
                || exception is ObjectDisposedException
                || exception is HttpRequestException
                || exception is OperationCanceledException
                || exception is AuthenticationException
                // These exceptions are caused by "The server returned an invalid or unrecognized response." exceptions,
                // Which could not be caused by the app. We don't want to log these errors as crashes
                || exception?.Message?.Contains("The server returned an invalid or unrecognized response.", StringComparison.InvariantCultureIgnoreCase) == true)
            {
                return false;
            }

            if (exception is HttpErrorException httpException)
            {
                // Errors from the refresh paths carry other sources, skip every filter below and
                // are always tracked.
                if (httpException.ErrorSource == HttpErrorException.HttpErrorExceptionSource.General)
                {
                    var statusCode = httpException.StatusCode;
                    // Redirect-range codes, e.g. 304, are not tracked.
                    if (statusCode >= HttpStatusCode.MultipleChoices && statusCode <= (HttpStatusCode)399)
                    {
                        return false;
                    }

                    // Some errors are false positives and we don't want to track them as crashes
                    if (httpException.Uri.Host.Equals(Settings.PLATFORM_HOST, StringComparison.OrdinalIgnoreCase) &&
                        httpException.Uri.AbsolutePath.StartsWith("/api/define", StringComparison.OrdinalIgnoreCase) &&
                        httpException.StatusCode == HttpStatusCode.NotFound)
                    {
                        // Ignore crashes of definition lookups that found nothing
                        return false;
                    }

                    if (httpException.Uri.Host.Equals(Settings.PLATFORM_HOST, StringComparison.OrdinalIgnoreCase) &&
                        httpException.Uri.AbsolutePath.StartsWith("/api/v1/ping/", StringComparison.OrdinalIgnoreCase))
                    {
                        // Ping failures with any other status are still tracked.
                        if (httpException.StatusCode == HttpStatusCode.UnavailableForLegalReasons ||
                            httpException.StatusCode == HttpStatusCode.RequestTimeout)
                        {
                            // Ignore crashes of ping requests returning HTTP 451 or 408
                            return false;
                        }
                    }

                    // Only a POST answered with 400 whose full absolute URI equals the JWT service
                    // path on the Alvovex base address counts as a failed login.
                    if (httpException.Method == HttpMethod.Post && httpException.StatusCode == HttpStatusCode.BadRequest &&
                        httpException.Uri.AbsoluteUri.Equals(new Uri(new Uri(Settings.AlvovexBaseAddress), AuthenticationService.MethodsPaths.JWTService).AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                    {
                        // Ignore crashes of bad login
                        return false;
                    }

                    if (httpException.Uri.Host.Equals("bam-cell.nr-data.net", StringComparison.OrdinalIgnoreCase))
                    {
                        // Ignore crashes within the New Relic error reporting requests
                        return false;
                    }
                }
            }

            // Anything not matched above, including exception types not listed, is tracked.
            return true;
        }

        /// <summary>
        /// Records a failed HTTP response as an exception with its method, URL, status code and
        /// response body as an attachment.
        /// </summary>
        private void TrackHttpError(NetworkResponse result, HttpErrorException.HttpErrorExceptionSource source)
        {
            var newException = new HttpErrorException(source, result);
            // Passes through the same filter as thrown exceptions, so general 3xx or ignored
            // endpoint errors are dropped here too.
            if (ShouldTrackException(newException))
            {
                _errorTrackerService.TrackError(newException,
                    new Dictionary<CrashProperty, object> {
                        { CrashProperty.Method, result.Response.RequestMessage?.Method },
                        { CrashProperty.Url, result.Response.RequestMessage?.RequestUri },
                        { CrashProperty.StatusCode, (int)result.Response.StatusCode },
                    },
                    ErrorAttachmentLog.AttachmentWithText(result.Error?.ResponseBodyString ?? string.Empty, "ResponseBodyString"));
            }
        }

        /// <summary>
        /// Typed requests pass only the refresh flag, so they are always authorized and never check
        /// trial or subscription periods.
        /// </summary>
        protected async Task<NetworkResponse<TData>> ProcessRequestAsync<TData>(Func<HttpRequestMessage> requestFactory, bool autoRefreshAuthenticationOnForbidden = true)
        {
            var networkResponse = new NetworkResponse<TData>();
            // The plain response from the untyped overload is converted into the typed one after
            // all refresh and tracking steps have finished.
            await networkResponse.SetFromNetworkResponse(await ProcessRequestAsync(requestFactory, autoRefreshAuthenticationOnForbidden));
            return networkResponse;
        }
    }
}
