/*
 * Checks a release registry on the platform server and, when the installed build is older, shows
 * an alert that links to the app store. CheckForNewVersion parses the build number and fetches a
 * RegistryResponse. It then picks the entry for the current platform, appends store links to its
 * URLs and compares version codes. A mandatory update produces an alert on every check, while an
 * optional one is shown once per Latest value, tracked through a stored preference. Both alerts
 * use TryOpenUrl, which walks the URL list until one opens.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Services.Interfaces;
using Xamarin.Essentials;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;
using PreferencesOrigin = Xamarin.Essentials.Preferences;

namespace AlvoVex.Services.Implementations
{
    public class ApplicationUpdateService : BaseService, IApplicationUpdateService
    {
        /// <summary>
        /// Version codes for one platform, compared as integers against the parsed build string; a
        /// null code means no update of that kind is advertised.
        /// </summary>
        public class VersionCodes
        {
            public int? Latest { get; set; }
            public int? LatestMandatory { get; set; }
            public List<string> Urls { get; set; }
        }

        /// <summary>
        /// Registry payload with one entry per platform; a null entry for the running platform
        /// means no alert.
        /// </summary>
        public class RegistryResponse
        {
            public VersionCodes iOS { get; set; }
            public VersionCodes Android { get; set; }
        }

        #region Services
        private IAppInfo _appInfoService;
        private IDeviceInfo _deviceInfoService;
        private INetworkAccessService _networkAccessService;
        private IBrowser _browserService;
        private IPreferences _preferencesService;

        #endregion

        #region Constructors
        /// <summary>
        /// Every dependency is required and rejected at construction with ArgumentNullException;
        /// requests go to Settings.PlatformBaseAddress.
        /// </summary>
        public ApplicationUpdateService(IAppInfo appInfoService,
            IDeviceInfo deviceInfoService,
            IBrowser browserService,
            IPreferences preferencesService,
            INetworkAccessService networkAccessService
        ) : base(Settings.PlatformBaseAddress)
        {
            _appInfoService = appInfoService ??
                                            throw new ArgumentNullException(nameof(appInfoService));
            _deviceInfoService = deviceInfoService ??
                                             throw new ArgumentNullException(nameof(deviceInfoService));
            _browserService = browserService ??
                     throw new ArgumentNullException(nameof(browserService));
            _preferencesService = preferencesService ??
                       throw new ArgumentNullException(nameof(preferencesService));
            _networkAccessService = networkAccessService ??
                            throw new ArgumentNullException(nameof(networkAccessService));
        }
        #endregion

        /// <summary>
        /// Tries each URL in order and stops at the first one the browser opens externally; a
        /// failure is reported to the error tracker and the next URL is tried. An empty list, or
        /// one where all URLs fail, opens nothing and throws nothing.
        /// </summary>
        async Task TryOpenUrl(List<string> urls)
        {
            foreach (var appUrl in urls)
            {
                try
                {
                    await _browserService.OpenAsync(appUrl, BrowserLaunchMode.External);
                    return;
                }
                catch (Exception ex)
                {
                    _errorTrackerService.TrackError(ex);
                }
            }
        }

        #region ComposeUpdateRequiredAlert
        /// <summary>
        /// Builds a three-span message whose middle span is a tappable link; the same command is
        /// also given to the alert as its Command, which is set along with the close and
        /// back-button flags only on this alert.
        /// </summary>
        AlertModel GetMandatoryUpdateAlertModel(List<string> urls)
        {
            var mess = new FormattedString();
            mess.Spans.Add(new Span { Text = Resources.StringResources.AlvovexHasRequiredUpdateMessage });

            var AppLinkSpan = new Span { Text = Resources.StringResources.RequiredUpdateAppMessage, TextColor = TryGetLinkColor() };
            var openUrlCommand = new Command(async () => await TryOpenUrl(urls));
            AppLinkSpan.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = openUrlCommand
            });

            mess.Spans.Add(AppLinkSpan);
            mess.Spans.Add(new Span { Text = Resources.StringResources.ToUseApplicationMessage });
            return new AlertModel()
            {
                Title = Resources.StringResources.UpdateRequiredTitle,
                FormattedString = mess,
                Command = openUrlCommand,
                CloseWhenBackgroundIsClicked = false,
                DisableBackButton = true
            };
        }

        /// <summary>
        /// Same layout as the mandatory alert but with optional-update texts; only the link span
        /// carries the command.
        /// </summary>
        AlertModel GetUpdateAlertModel(List<string> urls)
        {
            var mess = new FormattedString();
            mess.Spans.Add(new Span { Text = Resources.StringResources.AlvovexHasUpdateMessage });

            var AppLinkSpan = new Span { Text = Resources.StringResources.UpdateAppMessage, TextColor = TryGetLinkColor() };
            var openUrlCommand = new Command(async () => await TryOpenUrl(urls));
            AppLinkSpan.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = openUrlCommand
            });

            mess.Spans.Add(AppLinkSpan);
            mess.Spans.Add(new Span { Text = Resources.StringResources.ForBetterExperienceMessage });
            return new AlertModel()
            {
                Title = Resources.StringResources.UpdateAvailableTitle,
                FormattedString = mess
            };
        }

        /// <summary>
        /// Looks up the OceanGreen resource of the running application; a missing key, a non-Color
        /// value or no current application falls into the catch and yields #000000.
        /// </summary>
        Color TryGetLinkColor()
        {
            var defaultColor = Color.FromHex("#000000");
            try
            {
                return (Color)Application.Current.Resources["OceanGreen"];
            }
            catch
            {
                return defaultColor;
            }
        }
        #endregion

        public async Task CheckForNewVersion()
        {
            try
            {
                // The build string must parse as an integer version code, for example "57"; a
                // non-numeric build or no network skips the whole check silently.
                if (int.TryParse(_appInfoService.BuildString, out var currentVersionCode) && _networkAccessService.IsNetworkAccessible())
                {
                    var response = await ProcessRequestAsync<RegistryResponse>(() =>
                    {
                        return ComposeRequest(HttpMethod.Get, $"/api/static-info/mobile-releases");
                    }, true);

                    if (!response.IsErrorOccured())
                    {
                        var versionData = _deviceInfoService.Platform == DevicePlatform.Android ? response.Content.Android :
                                          _deviceInfoService.Platform == DevicePlatform.iOS ? response.Content.iOS :
                                          null;

                        if (versionData != null)
                        {
                            // Copies the server list so the store links below are appended without
                            // changing the response; a null Urls leaves only the store links.
                            var urls = new List<string>(versionData.Urls ?? new List<string>());
                            // Store links go last, so they are tried only after every server URL
                            // fails: first the native store scheme, then the web page.
                            if (_deviceInfoService.Platform == DevicePlatform.Android)
                            {
                                urls.Add("market://details?id=" + _appInfoService.PackageName);
                                urls.Add("https://play.google.com/store/apps/details?id=" + _appInfoService.PackageName);
                            }
                            else if (_deviceInfoService.Platform == DevicePlatform.iOS)
                            {
                                urls.Add("itms://itunes.apple.com/app/apple-store/id1511013608?mt=8");
                                urls.Add("https://itunes.apple.com/us/genre/ios/id1511013608?mt=8");
                            }

                            // A lifted comparison with a null LatestMandatory is already false, so
                            // null never triggers this. Example: build 40 and LatestMandatory 42
                            // shows the mandatory alert on every check.
                            if (currentVersionCode < versionData.LatestMandatory & versionData.LatestMandatory != null)
                            {
                                var model = GetMandatoryUpdateAlertModel(urls);
                                _messagingCenterService.ShowAlert(model);
                            }
                            else if (currentVersionCode < versionData.Latest & versionData.Latest != null)
                            {
                                var preferencesVersionCodeDismissedApplicationUpdateModal = _preferencesService.Get(PreferencesConstants.ApplicationDismissedUpdateVersionCodeKey, 0);
                                // Example: build 40, Latest 42 and stored 0 shows the alert and
                                // stores 42; the next check finds 42 > 42 false and stays quiet
                                // until the registry advertises 43.
                                if (versionData.Latest > preferencesVersionCodeDismissedApplicationUpdateModal)
                                {
                                    var model = GetUpdateAlertModel(urls);
                                    _messagingCenterService.ShowAlert(model);
                                    // Stored when the alert is shown, not on dismissal, so whether
                                    // the user taps the link does not matter.
                                    _preferencesService.Set(PreferencesConstants.ApplicationDismissedUpdateVersionCodeKey, versionData.Latest.Value);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing, the request or the alert is tracked and swallowed;
                // callers never receive one.
                _errorTrackerService.TrackError(ex);
            }
        }
    }
}
