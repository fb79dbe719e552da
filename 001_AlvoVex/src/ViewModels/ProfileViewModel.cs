/*
 * Backs the profile screen. It shows a name, email and version line, and offers commands to clear
 * offline content, change the password, contact support, sign out, open dev tools and change
 * language. Name and Email are read from preferences once, when the view model is created.
 * Clearing content asks for confirmation first; only the confirm branch stops downloads and
 * deletes content, and both branches reset IsLoading on the main thread. Sign-out runs only with
 * network access: it stops downloads, notifies the app, clears preferences and replaces the main
 * page with a login page.
 */
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Resources;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;
using AlvoVex.Views;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;

namespace AlvoVex.ViewModels
{
    public class ProfileViewModel : BaseViewModel
    {
        private ICommand _clearAllContentCommand;
        private ICommand _changePasswordCommand;
        private ICommand _contactSupportCommand;
        private ICommand _signOutCommand;
        private ICommand _devToolsCommand;

        IDownloadManager _downloadManager;
        INetworkAccessService _networkAccessService;
        IAnalyticsService _analyticsService;
        ITracingService _tracingService;

        private Command _changeLanguageCommand;

        /// <summary>
        /// An empty string is used when no value is stored. These values are not refreshed if the
        /// preferences change later.
        /// </summary>
        public string Name { get; set; } = DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.UserNameKey,"");
        public string Email { get; set; } = DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.UserEmailKey, "");
        /// <summary>
        /// This combines the platform and OS version with the app's version and build, for example
        /// "Android 11 Version 2.3 (45)".
        /// </summary>
        public string AppAndOSVersion { get; set; } = $"{DeviceInfo.Platform} {DeviceInfo.VersionString} {StringResources.VersionLabel} {AppInfo.VersionString} ({AppInfo.BuildString})";

        public ProfileViewModel(INavigation navigation) : base(navigation)
        {
            PageTitle = StringResources.ProfileTitle;
        }

        protected override void ResolveDependencies()
        {
            base.ResolveDependencies();

            _downloadManager = DependencyService.Resolve<IDownloadManager>();
            _networkAccessService = DependencyService.Resolve<INetworkAccessService>();
            _analyticsService = DependencyService.Resolve<IAnalyticsService>();
            _tracingService = DependencyService.Resolve<ITracingService>();
        }

        /// <summary>
        /// Each command is created lazily on first read and reused afterwards.
        /// </summary>
        public ICommand ClearContentCommand => _clearAllContentCommand ?? ( _clearAllContentCommand = new Command(ClearAllOfflineContent));
        public ICommand ChangePasswordCommand => _changePasswordCommand ?? (_changePasswordCommand = new Command(async () => await ChangePassword()));
        public ICommand ContactSupportCommand => _contactSupportCommand ?? (_contactSupportCommand = new Command(async () => await NavigateToContactSupport()));
        public ICommand SignOutCommand => _signOutCommand ?? (_signOutCommand = new Command(SignOut));
        public ICommand DevToolsCommand => _devToolsCommand ?? (_devToolsCommand = new Command(DevTools));

        public ICommand ChangeLanguageCommand => _changeLanguageCommand ?? (_changeLanguageCommand = new Command(ChangeLanguage));

        private void ClearAllOfflineContent()
        {
            // The trace entry is recorded even when the network check below ends the call.
            _tracingService.AddEntry(TraceEntry.ClearOfflineContent);

            var isNetworkAccessible = _networkAccessService.IsNetworkAccessible();
            if (!isNetworkAccessible)
            {
                ShowYouAreOfflineMessage();
                return;
            }

            // Nothing is deleted until the user confirms the alert; the first lambda is the
            // confirm action.
            ShowDeleteOfflineContentAlert(() =>
            {
                // IsLoading is raised only on confirm, so cancelling never shows a loading state.
                IsLoading = true;

                // Downloads are stopped before the delete request, so none keep writing content
                // that is being removed.
                _downloadManager.StopAllDownloads(false);

                _analyticsService.LogEvent(AnalyticsEvent.offline_content_delete);

                _messagingCenterService.DeleteOfflineContent();

                Device.BeginInvokeOnMainThread(() =>
                {
                    IsLoading = false;
                });
            }, () =>
            {
                // The cancel action resets the flag too, so it ends up false on either choice.
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsLoading = false;
                });
            });
        }

        private async Task ChangePassword()
        {
            var isNetworkAccessible = _networkAccessService.IsNetworkAccessible();
            if (isNetworkAccessible)
            {
                // The browser opens the server's forgot-password page; no password is changed
                // inside the app.
                var settingsUrl = Settings.AlvovexBaseAddress + "/accounts/forgot";
                _analyticsService.LogEvent(AnalyticsEvent.password_change);
                await Browser.OpenAsync(new Uri(settingsUrl));
            }
            else
            {
                ShowYouAreOfflineMessage();
            }
        }

        private async Task NavigateToContactSupport()
        {
            var isNetworkAccessible = _networkAccessService.IsNetworkAccessible();
            if (isNetworkAccessible)
            {
                // A fixed support request form is opened in the system browser.
                var url = "https://support.bookshelf.example/hc/en-us/requests/new";
                _analyticsService.LogEvent(AnalyticsEvent.contact_support);
                await Browser.OpenAsync(new Uri(url));
            }
            else
            {
                ShowYouAreOfflineMessage();
            }
        }

        /// <summary>
        /// Without network access, sign-out is refused entirely and nothing is cleared.
        /// </summary>
        private void SignOut()
        {
            var isNetworkAccessible = _networkAccessService.IsNetworkAccessible();
            if (isNetworkAccessible)
            {
                _downloadManager.StopAllDownloads(false);

                _messagingCenterService.SignOut();

                _analyticsService.LogEvent(AnalyticsEvent.logout);

                _tracingService.AddEntry(TraceEntry.SignOut);

                // Preferences are cleared after logging and tracing, and before the page swap.
                PreferencesHelper.ClearPreferencesAfterLogout();

                // Replacing MainPage makes a fresh navigation stack, so the profile pages cannot
                // be reached with Back.
                Application.Current.MainPage = new NavigationPage(new LoginPage(false));
            }
            else
            {
                ShowYouAreOfflineMessage();
                return;
            }
        }

        /// <summary>
        /// The cancel action is optional; when it is left null, only the confirm action is passed
        /// to the alert.
        /// </summary>
        private void ShowDeleteOfflineContentAlert(System.Action action, System.Action cancelAction = null)
        {
            var alert = new ActionAlertModel(action, StringResources.RemoveAllOfflineContentAlertMessage,
              StringResources.RemoveAllOfflineContentAlertTitle, StringResources.Cancel,
              StringResources.RemoveButtonText, cancelAction);

            _messagingCenterService.ShowAlertWithTwoActions(alert);
        }

        private void DevTools()
        {
            // The push is not awaited, so DevTools returns before the page appears.
            _navigation.PushModalAsync(new DevToolsPage());
        }

        public bool IsChangeLanguageVisible => DependencyService.Resolve<ILanguageService>().IsChangeLanguageVisible;

        private async void ChangeLanguage() => await DependencyService.Resolve<ILanguageService>().ChooseLanguage();

        /// <summary>
        /// This is a constant that always evaluates to false.
        /// </summary>
        public bool IsDevToolsVisible => false;
    }
}
