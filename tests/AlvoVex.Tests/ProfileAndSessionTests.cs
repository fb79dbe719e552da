/*
 * Tests the login form, the profile page and the session lifetime end to end. They cover field
 * validation and login from the keyboard, store pages opened in the browser, profile actions
 * refused offline, sign-out, clearing downloads, and token refresh or expiry. Tests plant stale or
 * expired tokens through an Essentials preferences instance before acting. A logged-out session is
 * then checked to have empty JWT and refresh tokens and autologin off. The profile is reached by
 * clicking a bottom navigation item found in the native Android view tree under the main page's
 * renderer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlvoVex.Controls;
using AlvoVex.Infrastructure;
using AlvoVex.Models.RealmModels;
using AlvoVex.Resources;
using Google.Android.Material.BottomNavigation;
using Xamarin.Essentials;
using Xamarin.Essentials.Implementation;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using AView = Android.Views.View;
using ViewGroup = Android.Views.ViewGroup;

namespace AlvoVex.Tests
{
    public class ProfileAndSessionTests : AppTest
    {
        /// <summary>
        /// Reads and writes the stored session keys, so tests can plant a stale JWT or refresh
        /// token and later check that they were cleared.
        /// </summary>
        private static readonly PreferencesImplementation Preferences = new PreferencesImplementation();

        [Fact]
        public void EmptyFieldsAreMarkedAndDoneOnThePasswordLogsIn()
        {
            var page = StartApp();
            var email = Find<LoginEntry>(page, "LoginEntry");
            var password = Find<LoginEntry>(page, "PasswordEntry");

            // Submitting with both fields empty marks each field with its required message, while
            // the email placeholder stays the hint.
            Tap(Find<Button>(page, "LoginButton"));

            Assert.Equal(StringResources.EmailHint, Ui(() => TextEntry(email).Placeholder));
            Assert.Equal(StringResources.EmailIsRequired, ErrorText(email));
            Assert.Equal(StringResources.PasswordIsRequired, ErrorText(password));
            Type(email, AppFixture.Reader);
            Type(password, AppFixture.ReaderPassword);
            // Typing into a field clears its error.
            Assert.True(string.IsNullOrEmpty(ErrorText(email)));

            // SendCompleted mimics the keyboard's done action on the password field; no button is
            // tapped, yet the form submits.
            Ui(() => TextEntry(password).SendCompleted());

            WaitForPage("ShelfPage");
        }

        [Fact]
        public void StorePagesOpenInTheBrowser()
        {
            var page = StartApp();
            Tap(Find<Label>(page, "SignupLabel"));
            // The signup link opens the server's registration page with the library as the next
            // target.
            Assert.Equal(AppFixture.ServerUrl + "/accounts/register/?next=/library/", Browser.OpenedUrls.Last());

            LogIn();
            var profile = OpenProfile();
            Tap(Find<Label>(profile, "ChangePasswordButton"));
            Assert.Equal(AppFixture.ServerUrl + "/accounts/forgot", Browser.OpenedUrls.Last());
            Tap(Find<Label>(profile, "ContactSupportButton"));
            // Only the end of the support URL is checked, since its host is not the app server.
            Assert.EndsWith("/hc/en-us/requests/new", Browser.OpenedUrls.Last());
        }

        [Theory]
        [InlineData("ChangePasswordButton")]
        [InlineData("ContactSupportButton")]
        [InlineData("ClearButton")]
        [InlineData("SignOutButton")]
        public void ProfileActionsOfflineOnlySayYouAreOffline(string action)
        {
            StartApp();
            LogIn();
            var profile = OpenProfile();
            // Counting opened URLs before going offline shows later that the action opened
            // nothing.
            var opened = Browser.OpenedUrls.Count;
            Connectivity.SetNetworkAccess(NetworkAccess.None);

            Tap(Find<Label>(profile, action));

            Assert.Equal(StringResources.YouAreOfflineTitle, WaitForAlert().Title);
            Assert.Equal(opened, Browser.OpenedUrls.Count);
            // No confirm dialog is left pending and autologin is still set, so neither clearing
            // nor signing out went ahead.
            Assert.Empty(Host.PendingDialogs);
            Assert.True(Preferences.Get(PreferencesConstants.AutologinKey, false));
        }

        [Fact]
        public void ProfileShowsUserAndVersionsAndSignOutEndsTheSession()
        {
            StartApp();
            LogIn();
            var profile = OpenProfile();

            Assert.Equal("Robin Reader", Ui(() => Find<Label>(profile, "NameLabel").Text));
            var versions = Ui(() => Find<Label>(profile, "VersionLabel").Text);
            // The version label holds the app version and build in the form "label version
            // (build)", plus the OS version.
            Assert.Contains($"{StringResources.VersionLabel} {AppInfo.VersionString} ({AppInfo.BuildString})", versions);
            Assert.Contains(DeviceInfo.VersionString, versions);

            Tap(Find<Label>(profile, "SignOutButton"));

            WaitForPage("LoginPage");
            AssertSessionCleared();
            // Autologin is off after sign-out, so a later start of the existing install lands on
            // the login page.
            Assert.Equal("LoginPage", StartApp(freshInstall: false).GetType().Name);
        }

        [Fact]
        public void ClearContentRemovesDownloadsOnlyAfterConfirmation()
        {
            StartApp();
            var shelf = LogIn();
            var book = NotDownloaded(shelf, AppFixture.Lighthouse);
            // The download is awaited so that the clear has a downloaded book and its folder,
            // named by the book id, under local app data.
            Tap(BookControl(shelf, book, "NonDownloadedImage"));
            Eventually(() => book.BookState == BookState.Downloaded, "the book is downloaded");
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), book.Id.ToString());
            var profile = OpenProfile();

            Tap(Find<Label>(profile, "ClearButton"));
            Assert.Equal(StringResources.RemoveAllOfflineContentAlertMessage, WaitForDialog().Message);
            // Cancelling keeps both the book state and its folder.
            Host.Answer(StringResources.Cancel);
            Assert.Equal(BookState.Downloaded, Ui(() => book.BookState));
            Assert.True(Directory.Exists(folder));

            Tap(Find<Label>(profile, "ClearButton"));
            WaitForDialog();
            Host.Answer(StringResources.RemoveButtonText);

            // Confirming removes both asynchronously, hence the polling.
            Eventually(() => book.BookState == BookState.NotDownloaded && !Directory.Exists(folder), "the download is removed");
        }

        [Fact]
        public void StaleJwtIsRefreshedAndTheRequestRetried()
        {
            StartApp();
            var shelf = LogIn();
            // An invalid JWT planted after login. The book must still open, which requires the app
            // to get a new token and retry the request.
            Preferences.Set(PreferencesConstants.JWTTokenKey, "stale");

            TapBook(shelf, ShelfBook(shelf, AppFixture.Rivers));

            WaitForPage("BookReaderPage");
            Assert.NotEqual("stale", Preferences.Get(PreferencesConstants.JWTTokenKey, "stale"));
        }

        [Fact]
        public void RefusedRefreshLogsOutWithLoginRequired()
        {
            StartApp();
            var shelf = LogIn();
            Preferences.Set(PreferencesConstants.JWTTokenKey, "stale");
            // Both tokens are unusable, so the refresh itself fails.
            Preferences.Set(PreferencesConstants.RefreshTokenKey, "refused");

            // A pull-to-refresh on the book list sends a request that needs the token.
            Ui(() => ((IListViewController)Find<ListView>(shelf, "Books")).SendRefreshing());

            Assert.Equal(StringResources.LoginRequiredTitle, WaitForAlert().Title);
            CloseAlert();
            WaitForPage("LoginPage");
            AssertSessionCleared();
        }

        /// <summary>
        /// The cases are a cold start online, a resume online, and a cold start offline.
        /// </summary>
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void ExpiredRefreshTokenLogsOutAtStartOrResumeWhenOnline(bool resume, bool online)
        {
            StartApp();
            LogIn();
            if (!resume)
            {
                // The host is stopped before the preferences change, so that the StartApp below
                // runs the start-up check.
                Host.Stop();
            }
            // An expired refresh token: an unsigned JWT whose exp is one day before now, in Unix
            // seconds.
            Preferences.Set(PreferencesConstants.RefreshTokenKey, UnsignedJwt("{\"exp\":" + DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds() + "}"));
            Connectivity.SetNetworkAccess(online ? NetworkAccess.Internet : NetworkAccess.None);

            if (resume)
            {
                Ui(() =>
                {
                    // The pause, stop, start, resume sequence on the UI thread, as when the app
                    // goes to the background and comes back.
                    Host.Activity.PerformPause();
                    Host.Activity.PerformStop();
                    Host.Activity.PerformStart();
                    Host.Activity.PerformResume();
                });
            }
            else
            {
                StartApp(freshInstall: false);
            }

            if (online)
            {
                Assert.Equal(StringResources.LoginRequiredTitle, WaitForAlert().Title);
                CloseAlert();
                WaitForPage("LoginPage");
                AssertSessionCleared();
            }
            else
            {
                // Offline, the expired token is not acted on: the shelf opens and autologin stays
                // on.
                WaitForPage("ShelfPage");
                Assert.True(Preferences.Get(PreferencesConstants.AutologinKey, false));
            }
        }

        /// <summary>
        /// A LoginEntry wraps an inner Entry named TextEntry and a Label named ErrorLabel.
        /// </summary>
        private static Entry TextEntry(LoginEntry field) => field.FindByName<Entry>("TextEntry");

        private static string ErrorText(LoginEntry field) => Ui(() => field.FindByName<Label>("ErrorLabel").Text);

        /// <summary>
        /// An absent key reads back as the given default, so an empty or false result also passes
        /// when a key was removed rather than reset.
        /// </summary>
        private static void AssertSessionCleared()
        {
            Assert.Equal("", Preferences.Get(PreferencesConstants.JWTTokenKey, ""));
            Assert.Equal("", Preferences.Get(PreferencesConstants.RefreshTokenKey, ""));
            Assert.False(Preferences.Get(PreferencesConstants.AutologinKey, false));
        }

        /// <summary>
        /// Pre-order depth-first walk: yields a view, then every descendant of each ViewGroup in
        /// child order.
        /// </summary>
        private static IEnumerable<AView> AndroidViews(AView view)
        {
            yield return view;
            if (view is ViewGroup group)
            {
                for (var i = 0; i < group.ChildCount; i++)
                {
                    foreach (var child in AndroidViews(group.GetChildAt(i)))
                    {
                        yield return child;
                    }
                }
            }
        }

        private static Page OpenProfile()
        {
            // Runs on the UI thread. First throws if no navigation item has ItemId 2, which fails
            // the test.
            Ui(() => AndroidViews(Xamarin.Forms.Platform.Android.Platform.GetRenderer(Application.Current.MainPage).View)
                .OfType<BottomNavigationItemView>().First(tab => tab.ItemData.ItemId == 2).PerformClick());
            return WaitForPage("ProfilePage");
        }
    }
}
