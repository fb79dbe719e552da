/*
 * Connects the Xamarin.Forms application to the Autofac container and drives startup, sleep,
 * resume and connectivity handling. The constructor sends DependencyService lookups to the
 * container and keeps five services in fields. OnStart then restores downloads, applies a saved or
 * fixed UI culture and chooses the first page. That choice depends on the autologin preference and
 * on whether a stored refresh token has expired while the network is reachable; if so, the app
 * clears session state and shows the login page with an alert. The ConnectivityChanged handler is
 * attached in OnStart and OnResume and detached in OnSleep, so it only reacts while the app is in
 * the foreground.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using AlvoVex.Infrastructure;
using AlvoVex.Helpers;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Resources;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;
using AlvoVex.Views;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AlvoVex
{
    public partial class App : Application
    {
        private IDownloadManager _downloadManager;
        private INetworkAccessService _networkAccessService;
        private IAnalyticsService _analyticsService;
        private IMessagingCenterService _messagingCenterService;
        private ITracingService _tracingService;
        
        public App()
        {
            InitializeComponent();

            // Types the container has not registered resolve to null instead of making Resolve
            // throw.
            DependencyResolver.ResolveUsing(
                type =>
                    AppContainer.Container.IsRegistered(type) ? AppContainer.Container.Resolve(type) : null);
            // The device id is set before any service is resolved: the network client reads it once.
            DependencyService.Resolve<IDeviceInfoService>().SetDeviceUuid();
            // These services are resolved once here, and the lifecycle handlers below reuse the
            // cached instances.
            _downloadManager = DependencyService.Resolve<IDownloadManager>();
            _networkAccessService = DependencyService.Resolve<INetworkAccessService>();
            _analyticsService = DependencyService.Resolve<IAnalyticsService>();
            _messagingCenterService = DependencyService.Resolve<IMessagingCenterService>();
            _tracingService = DependencyService.Resolve<ITracingService>();
        }

        /// <summary>
        /// The thread, CultureInfo and string-resource cultures change only for a non-null culture.
        /// DefaultThreadCurrentUICulture is assigned in every case, so passing null clears the
        /// default for threads created later.
        /// </summary>
        private void SetCultureInternal(CultureInfo cultureInfo)
        {
            // Respects settings in .csproj file
            if (cultureInfo != null)
            {
                Thread.CurrentThread.CurrentUICulture = cultureInfo;
                CultureInfo.CurrentUICulture = cultureInfo;
                
                StringResources.Culture = cultureInfo;
            }
            // Overrides .csproj file
            CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
        }
        
        /// <summary>
        /// The culture must be non-null, since culture.Name is read after the internal call. For
        /// example, "fr-FR" is stored so that OnStart restores it, and ChooseStartPage rebuilds the
        /// root page so it picks up the new strings.
        /// </summary>
        public void SetCulture(CultureInfo culture)
        {
            SetCultureInternal(culture);
            DependencyService.Resolve<IPreferences>().Set(PreferencesConstants.CultureName, culture.Name);
            ChooseStartPage();
        }
        
        protected override void OnStart()
        {
            // The trace entry comes before anything else so that crash attachments record the
            // start.
            _tracingService.AddEntry(TraceEntry.AppStart);
            ReviewServiceHelper.RegisterAppStartOrResume();
            base.OnStart();
            
            InitAppCenter();
            
            _downloadManager.RestoreDownloadingState();

            // When language switching is hidden, the app always runs in en-US. Otherwise a stored
            // name such as "de-DE" is looked up, and an unknown name throws, is reported, and
            // leaves the current culture in place.
            if (DependencyService.Resolve<ILanguageService>().IsChangeLanguageVisible)
            {
                var savedCulture = DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.CultureName, null);
                if (!string.IsNullOrWhiteSpace(savedCulture))
                {
                    try
                    {
                        var cultureInfo = CultureInfo.GetCultureInfo(savedCulture);
                        SetCultureInternal(cultureInfo);
                    }
                    catch (Exception e)
                    {
                        DependencyService.Resolve<IErrorTrackerService>()?.TrackError(e);
                    }
                }
            }
            else
            {
                SetCultureInternal(CultureInfo.GetCultureInfo("en-US"));
            }

            ChooseStartPage();
            // Neither the update check nor the sync is awaited, so the start page is set before
            // they finish.
            CheckForNewVersion();
            SyncDynamicOfflineResourceStorage();

            Xamarin.Essentials.Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
        }

        private void InitAppCenter()
        {
            // The crash report gets a "trace" text attachment: the trace history, followed by a
            // line with the crash time in round-trip ("o") UTC format and ": Crash".
            Crashes.GetErrorAttachments = (report) =>
            {
                string textAttachment = _tracingService.GetTracesString() + Environment.NewLine +
                                        string.Format("{0:o} : Crash", report.AppErrorTime.UtcDateTime);
                return new[] { ErrorAttachmentLog.AttachmentWithText(textAttachment, "trace") };
            };
            
            AppCenter.Start(
                "ios=<IOS_APP_SECRET>;" +
                "android=<ANDROID_APP_SECRET>",
                typeof(Analytics), typeof(Crashes));
        }

        private async void CheckForNewVersion()
        {
            await DependencyService.Resolve<IApplicationUpdateService>().CheckForNewVersion();
        }

        private void ChooseStartPage()
        {
            // There are three outcomes: without autologin the login page is shown, an expired
            // token triggers logout, and otherwise MainPage is shown.
            var autologinSettings = DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.AutologinKey, false);

            if (!autologinSettings) // user shouldn't be logged in
            {
                MainPage = new NavigationPage(new LoginPage());
            }
            else
            {
                _analyticsService.InitUserProperties();
                if (IsLogoutNeeded())
                {
                    MakeLogoutOperations();   
                }
                else
                {
                    MainPage = new MainPage();
                }
            }
        }

        protected override void OnSleep()
        {
            // Downloads stop when the app is backgrounded; OnStart and a connectivity return call
            // RestoreDownloadingState.
            _downloadManager.StopAllDownloads(true);

            Xamarin.Essentials.Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
            
            _tracingService.AddEntry(TraceEntry.Backgrounded);
        }
        
        protected override void OnResume()
        {
            _tracingService.AddEntry(TraceEntry.ResumedFromBackground);
            ReviewServiceHelper.RegisterAppStartOrResume();

            // On resume an expired session logs the user out; only a valid one notifies the
            // messaging service.
            if (IsLogoutNeeded())
            {
                MakeLogoutOperations();
            }
            else
            {
                _messagingCenterService.OnAppResume();
            }

            Xamarin.Essentials.Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
        }

        /// <summary>
        /// Returns null when no refresh token is stored, true or false otherwise; IsLogoutNeeded
        /// compares with true, so a missing token never forces logout.
        /// </summary>
        private bool? IsRefreshTokenExpired()
        {
            var refreshToken = DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.RefreshTokenKey, string.Empty);
            bool? isRefreshTokenExpired = null;
            if (!string.IsNullOrEmpty(refreshToken))
            {
                isRefreshTokenExpired = JwtDecoder.IsExpired(refreshToken);
            }

            return isRefreshTokenExpired;
        }

        private void SyncDynamicOfflineResourceStorage()
        {
            // On failure, ignore sync.
            _ = DependencyService.Resolve<IBookService>().SyncDynamicOfflineResourceStorage().ContinueWith(
                task =>
                {
                    // Reading Exception marks the faulted task's exception as observed; the
                    // continuation runs only on fault.
                    var ex = task.Exception;
                }, TaskContinuationOptions.OnlyOnFaulted);
        }

        private void Connectivity_ConnectivityChanged(object sender, Xamarin.Essentials.ConnectivityChangedEventArgs e)
        {
            // Only NetworkAccess.Internet counts as online; every other access level takes the
            // offline branch and stops downloads.
            if (e.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet)
            {
                SyncDynamicOfflineResourceStorage();
                _tracingService.AddEntry(TraceEntry.NetworkOnline);
                _downloadManager.RestoreDownloadingState();
                _messagingCenterService.OnAppResume();
            }
            else
            {
                _tracingService.AddEntry(TraceEntry.NetworkOffline);
                _downloadManager.StopAllDownloads(true);
            }
        }

        private void MakeLogoutOperations()
        {
            // Session state is torn down before preferences are cleared and the root page is
            // replaced by the login page.
            _downloadManager.StopAllDownloads(false);
            _messagingCenterService.SignOut();
            _analyticsService.LogEvent(AnalyticsEvent.logout);
            PreferencesHelper.ClearPreferencesAfterLogout();

            MainPage = new NavigationPage(new LoginPage(true));
            ShowLoginRequiredAlert();
        }

        private bool IsLogoutNeeded()
        {
            // Logout requires both a reachable network and a token decoded as expired.
            return _networkAccessService.IsNetworkAccessible() && IsRefreshTokenExpired() == true;
        }

        private void ShowLoginRequiredAlert()
        {
            _messagingCenterService.ShowAlert(new AlertModel
            {
                Title = StringResources.LoginRequiredTitle,
                Text = StringResources.LoginRequiredMessage,
                Mode = AlertModel.ModeType.Single,
                Type = AlertModel.AlertyType.LogInRequired
            });
        }
    }
}
