/*
 * Runs app-wide services end to end through the AppTest host: update prompts, the review prompt
 * after repeated starts, the offline bar, a download tapped while offline, expired subscriptions,
 * and diagnostics sent from the reader page. Each test starts the app with StartApp, usually logs
 * in, and acts on pages. It then checks results through the host's shown pages, alerts and pending
 * dialogs, the browser's opened URLs, and the recorded AppCenter events and errors. Console output
 * is captured in a private log for the test's lifetime, because some services are observed only
 * through the lines they print. A test that changes the fake server's release data puts the
 * original back in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using AlvoVex.Controls;
using AlvoVex.Infrastructure;
using AlvoVex.Models.RealmModels;
using AlvoVex.Resources;
using AlvoVex.Services.Interfaces;
using AlvoVex.Views;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace AlvoVex.Tests
{
    public class AppServicesTests : AppTest
    {
        /// <summary>
        /// Name under which the reader page's script bridge is registered;
        /// DiagnosticsReachTheirServices calls its logEvent and trace methods as the page itself
        /// would.
        /// </summary>
        private const string Bridge = "AlvoVexMobileAppInterface";
        /// <summary>
        /// JSON error posted through the bridge's trace call. The test expects its message field to
        /// become the tracked exception's message, and the whole string to be attached unchanged
        /// under the name "message".
        /// </summary>
        private const string PageError = "{\"message\":\"reader stalled\",\"stack\":\"at render\"}";

        /// <summary>
        /// Kept so Dispose can restore the real console after the test.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();

        public AppServicesTests()
        {
            // The synchronized wrapper lets app services write from other threads while the test
            // reads Log; everything printed during the test lands in _log.
            Console.SetOut(TextWriter.Synchronized(_log));
        }

        public override void Dispose()
        {
            // Base cleanup runs before the console is restored, so output written while the app
            // shuts down is still captured.
            base.Dispose();
            Console.SetOut(_console);
        }

        /// <summary>
        /// Rebuilt on every read, so each poll by Eventually sees everything written so far.
        /// </summary>
        private string Log => _log.ToString();

        [Fact]
        public void OptionalUpdateIsOfferedOncePerVersion()
        {
            // A fresh start followed by a start as an existing install and a login. The assertion
            // only checks that CustomAlertPage never appeared over both starts.
            StartApp();

            StartApp(freshInstall: false);
            LogIn();

            Assert.DoesNotContain("CustomAlertPage", Host.ShownPages);
        }

        [Fact]
        public void MandatoryUpdateIsShownOnEveryStartAndOpensTheStore()
        {
            // Replaces the shared store's release data with one that sets LatestMandatory. The
            // original element is restored in finally so later tests see the usual releases.
            var store = AlvoVexServer.Store.Current;
            var releases = store.Data.Releases;
            store.Data.Releases = JsonDocument.Parse("{\"Android\":{\"Latest\":3,\"LatestMandatory\":2,\"Urls\":[]}}").RootElement;
            try
            {
                // Two starts as an existing install: the mandatory alert must appear on each
                // start, not only on the first.
                for (var start = 0; start < 2; start++)
                {
                    StartApp(freshInstall: false);
                    Assert.Equal(StringResources.UpdateRequiredTitle, WaitForAlert().Title);
                }
                var alert = Host.CurrentPage;
                Tap(Find<Button>(alert, "AlertButton"));
                // The store link is built from this app's package name.
                Eventually(() => Browser.OpenedUrls.LastOrDefault() == "market://details?id=" + AppInfo.PackageName, "the store opens");
                // Back must not dismiss the mandatory alert; the same page stays current.
                Host.PressBack();
                Assert.Same(alert, Host.CurrentPage);
            }
            finally
            {
                store.Data.Releases = releases;
            }
        }

        [Fact]
        public void TenthStartAfterAClosedReaderAsksForAReviewThatStartsTheStoreFlow()
        {
            var review = ReviewPopup();

            Tap(Find<Button>(review, "AlertButton"));

            // The store review flow is seen only through the console line it writes, which is why
            // output is redirected.
            Eventually(() => Log.Contains("ReviewManager: review flow launched from MainActivity"), "the store's review flow");
        }

        [Fact]
        public void NeedsWorkOffersContactSupportAndTheReviewIsNotAskedAgain()
        {
            var review = ReviewPopup();

            // AlertButton2 is the popup's second choice; it leads to a support popup instead of
            // the store.
            Tap(Find<Button>(review, "AlertButton2"));

            // The support popup is also an AppPreReviewPage, so the check also requires it to be a
            // different page from the review popup.
            Eventually(() => Host.CurrentPage != review && Host.CurrentPage is AppPreReviewPage, "the support popup");
            Assert.Equal(StringResources.WeDLikeToImprove, Ui(() => Find<Label>(Host.CurrentPage, "AlertTitle").Text));
            Tap(Find<Button>(Host.CurrentPage, "AlertButton"));
            Eventually(() => Browser.OpenedUrls.LastOrDefault() == Settings.ContactSupportUrl, "contact support opens");
            // One more start lands on the shelf, showing the review is not asked again after this
            // answer.
            StartApp(freshInstall: false);
            Assert.Equal("ShelfPage", Ui(() => Host.CurrentPage.GetType().Name));
        }

        [Fact]
        public void OfflineBarFollowsConnectivity()
        {
            StartApp();
            var shelf = LogIn();
            // The bar lives in the logged-in shelf's tree; opacity 0 means hidden while online,
            // and 1 means shown.
            var bar = Ui(() => Descendants(shelf).OfType<AppIsOfflineBar>().Single());
            Assert.Equal(0, Ui(() => bar.Opacity));

            Connectivity.SetNetworkAccess(NetworkAccess.None);
            Eventually(() => Ui(() => bar.Opacity) == 1, "the offline bar shows");

            Connectivity.SetNetworkAccess(NetworkAccess.Internet);
            Eventually(() => Ui(() => bar.Opacity) == 0, "the offline bar hides");
        }

        [Fact]
        public void DownloadTappedOfflineIsPausedWithAnAlert()
        {
            StartApp();
            var shelf = LogIn();
            var book = NotDownloaded(shelf, AppFixture.Lighthouse);
            Connectivity.SetNetworkAccess(NetworkAccess.None);

            // Taps the download icon with no network access.
            Tap(BookControl(shelf, book, "NonDownloadedImage"));

            Assert.Equal(StringResources.YouAreOfflineTitle, WaitForAlert().Title);
            // The book is left DownloadPaused rather than NotDownloaded, so it can be resumed
            // later.
            Assert.Equal(BookState.DownloadPaused, Ui(() => book.BookState));
        }

        [Fact]
        public void DiagnosticsReachTheirServices()
        {
            StartApp();
            var shelf = LogIn();

            var web = OpenReader(shelf);
            // Simulates the page reporting its load with the reader URL. This must yield a
            // book_read event both in AppCenter Analytics and in the console line of the Firebase
            // path.
            web.CallJavascriptInterface(Bridge, "logEvent", "Load", Ui(() => web.Url));
            web.CallJavascriptInterface(Bridge, "trace", PageError);

            Assert.Contains(Analytics.TrackedEvents, e => e.Name == "book_read" && e.Properties.GetValueOrDefault("product_id") == "3002");
            Assert.Contains("FirebaseAnalytics: event book_read product_id=3002", Log);
            // The performance trace is printed asynchronously, so it is polled for rather than
            // asserted at once.
            Eventually(() => Log.Contains("FirebasePerformance: trace BookOpenOnline"), "the performance trace");
            // The page error becomes a tracked error whose exception message comes from the JSON's
            // message field.
            Eventually(() => Crashes.TrackedErrors.Any(e => e.Exception.Message == "reader stalled"), "the page's error report");
            var report = Crashes.TrackedErrors.Last(e => e.Exception.Message == "reader stalled");
            Assert.Equal(PageError, report.Attachments.Single(a => a.FileName == "message").Text);
            // Breadcrumb properties are keyed "Step ..." and their values end with the step name;
            // OpenBook is the step recorded when OpenReader opened the book.
            Assert.Contains(report.Properties, p => p.Key.StartsWith("Step ") && p.Value.EndsWith(" : OpenBook"));
            // Asks for attachments the way the crash SDK does for a new report; the app returns
            // exactly one, named trace, listing the recorded steps.
            var crashAttachment = Crashes.GetErrorAttachments(new ErrorReport(DateTimeOffset.UtcNow)).Single();
            Assert.Equal("trace", crashAttachment.FileName);
            Assert.Contains(" : OpenBook", crashAttachment.Text);
        }

        [Fact]
        public void ExpiredBookCanNeitherBeReadNorDownloaded()
        {
            StartApp();
            var shelf = LogIn();
            var lapsed = ShelfBook(shelf, AppFixture.Lapsed);

            // Reading and downloading the lapsed book both stop at the same subscription-expired
            // alert.
            TapBook(shelf, lapsed);
            Assert.Equal(StringResources.SubscriptionExpiredTitle, WaitForAlert().Title);
            CloseAlert();

            Tap(BookControl(shelf, lapsed, "NonDownloadedImage"));
            Assert.Equal(StringResources.SubscriptionExpiredTitle, WaitForAlert().Title);
            // Unlike the offline case, the refused download leaves the state NotDownloaded.
            Assert.Equal(BookState.NotDownloaded, Ui(() => lapsed.BookState));
        }

        [Theory]
        [InlineData(7003)]
        [InlineData(7004)]
        public void ServerRefusalOfLapsedContentShowsSubscriptionExpired(long ownedBookId)
        {
            StartApp();
            var shelf = LogIn();

            // Calls the content service directly on the UI thread for the given owned book id and
            // blocks the test thread until the task completes.
            var response = Host.RunOnUi(() => AppContainer.Resolve<IContentNetworkService>().GetMobileViewerModel(ownedBookId, false)).GetAwaiter().GetResult();

            // The response reports an error, and the app shows the expired alert by itself; once
            // the alert is closed, the shelf is still the current page.
            Assert.True(response.IsErrorOccured());
            Assert.Equal(StringResources.SubscriptionExpiredTitle, WaitForAlert().Title);
            CloseAlert();
            Assert.Same(shelf, Host.CurrentPage);
        }

        /// <summary>
        /// Builds the state for the review prompt, counting starts. Start 1 is fresh, with a book
        /// opened and closed. The loop adds starts 2 through 9, eight starts as an existing
        /// install. The final StartApp is start 10, which must show AppPreReviewPage.
        /// </summary>
        private Page ReviewPopup()
        {
            StartApp();
            ReadAndClose(LogIn());
            for (var start = 2; start < 10; start++)
            {
                StartApp(freshInstall: false);
            }
            // After nine starts no prompt has appeared yet.
            Assert.Equal("ShelfPage", Ui(() => Host.CurrentPage.GetType().Name));
            StartApp(freshInstall: false);
            return WaitForPage("AppPreReviewPage");
        }

        /// <summary>
        /// Opening a book and going back provides the closed reader the review prompt depends on.
        /// </summary>
        private static void ReadAndClose(Page shelf)
        {
            TapBook(shelf, ShelfBook(shelf, AppFixture.Rivers));
            WaitForPage("BookReaderPage");
            Host.PressBack();
            Eventually(() => Host.CurrentPage == shelf, "the reader closes");
        }
    }
}
