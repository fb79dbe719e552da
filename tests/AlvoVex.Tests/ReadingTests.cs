/*
 * Tests reading and downloading books end to end. They cover opening a book from the phone shelf,
 * the tablet shelf and the Reading Now tab, and how the app answers each reader request, told by
 * its X-PROXY-SERVED header. Downloads are checked for progress, pause, resume, suspension and
 * failure, along with offline reading from stored files and the book's action sheet. Download
 * results are awaited through DownloadEnded. It subscribes to the download manager's
 * BookDownloaded event for one book before the triggering tap and removes itself on the first
 * matching event, so an early result is not missed. Offline sessions held by other devices are
 * created on the server with a signed-in client and ended in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlvoVex.Controls;
using AlvoVex.Infrastructure;
using AlvoVex.Models.RealmModels;
using AlvoVex.Resources;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;
using AlvoVex.ViewModels;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using AViewGroup = Android.Views.ViewGroup;
using AWebView = Android.Webkit.WebView;
using Response = Android.Webkit.WebResourceResponse;

namespace AlvoVex.Tests
{
    public class ReadingTests : AppTest
    {
        [Fact]
        public void TappedBookOpensInReaderAndBackToShelfReturns()
        {
            var shelf = Start();

            var web = OpenReader(shelf);

            // The index carries the book title, the injected context script and a CSRF token
            // field, and the bridge is registered on the web view.
            var index = Ui(() => web.LoadedPageText);
            Assert.Contains("<title>Notes on Rivers</title>", index);
            Assert.Contains("<script id=\"alvovexMobileAppAndroidContext\"", index);
            Assert.Contains("name=\"csrfmiddlewaretoken\"", index);
            Assert.Contains("AlvoVexMobileAppInterface", web.JavascriptInterfaces.Keys);
            var back = FromPage(web, "alvovex://back");
            Assert.Equal(("BackButton", 200, ""), (Served(back), back.StatusCode, new StreamReader(back.Data).ReadToEnd()));
            Eventually(() => Host.CurrentPage == shelf, "the shelf is shown again");
            Assert.Empty(Host.PendingDialogs);
        }

        [Fact]
        public void BookTappedOnTheTabletShelfOpensInReader()
        {
            StartApp();
            LogIn();
            // A restart after login with the tablet flag, so the existing session opens
            // TabletShelfPage.
            StartApp(freshInstall: false, tablet: true);
            var shelf = WaitForPage("TabletShelfPage");
            View card = null;

            // Book cards are ContentViews with AutomationId Book. The test polls until one
            // contains a label with the book's title, since the shelf fills after the page
            // appears.
            Eventually(() => (card = Ui(() => Descendants(shelf).OfType<ContentView>().FirstOrDefault(v => v.AutomationId == "Book" && Descendants(v).OfType<Label>().Any(l => l.Text == AppFixture.Rivers)))) != null, "the book's card on the shelf");
            Tap(card);

            var reader = WaitForPage("BookReaderPage");
            Assert.Equal(7002L, Ui(() => Descendants(reader).OfType<ReaderWebView>().Single().BookId));
        }

        [Fact]
        public void ReaderRequestsGoThroughTheApp()
        {
            var web = OpenReader(Start());

            var icon = FromPage(web, "https://rt-static.jalreto.com/reader/AlvoVex_Icon_32x32.png");
            // A static reader asset is served by the app as a PNG; 0x89 is the first byte of the
            // PNG signature.
            Assert.Equal(("StaticResource", "image/png", 0x89), (Served(icon), icon.MimeType, icon.Data.ReadByte()));

            var ping = FromPage(web, AppFixture.ServerUrl + "/api/v1/ping/9002/?time=1&type=epub&disableSessionTiming=true");
            Assert.Equal(("FakePing", 200), (Served(ping), ping.StatusCode));
            // An empty UI call lets queued UI work run first, so any dialog raised by the ping
            // would be pending before the assertion.
            Ui(() => { });
            Assert.Empty(Host.PendingDialogs);

            var chapter = FromPage(web, AppFixture.ServerUrl + "/rsspineitemoffline/9002/chapter1.xhtml");
            Assert.Equal(("FromNetwork", 200), (Served(chapter), chapter.StatusCode));
            Assert.Contains("<h1>Chapter 1</h1>", new StreamReader(chapter.Data).ReadToEnd());

            // A plain-http localhost URL for the chapter is also fetched from the network.
            var plainHttp = FromPage(web, "http://localhost/rsspineitemoffline/9002/chapter1.xhtml");
            Assert.Equal(("FromNetwork", 200), (Served(plainHttp), plainHttp.StatusCode));
        }

        [Fact]
        public void DownloadShowsProgressAndPausesAndResumes()
        {
            var shelf = Start();
            var book = NotDownloaded(shelf, AppFixture.Lighthouse);
            // A concurrent queue, because PropertyChanged may fire off the test thread.
            var progress = new ConcurrentQueue<double>();
            book.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(BookItemViewModel.Progress))
                {
                    progress.Enqueue(book.Progress);
                }
            };

            StartAndPause(shelf, book);
            Assert.Equal(BookState.DownloadPaused, book.BookState);

            // Tapping the progress control resumes the download. The non-zero progress values are
            // quarters, in line with the four files stored for this book.
            Assert.Equal(BookState.Downloaded, TapAndWait(shelf, book, "DownloadProgress"));
            Assert.Equal(BookState.Downloaded, book.BookState);
            Assert.Equal(new[] { 0.25, 0.5, 0.75, 1.0 }, progress.Where(p => p > 0).Distinct());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DownloadOutlastsAFailedPollButNotLinksThatNeverCome(bool linksNeverCome)
        {
            var shelf = Start();
            var book = NotDownloaded(shelf, AppFixture.Lighthouse);
            var polls = 0;
            // Only GETs polling a single offline session are overridden. The first kind of case
            // always gets an empty offline_urls list. The other fails only its first poll with 500
            // and passes later ones, counted with Interlocked since polls may run on other
            // threads.
            AppFixture.Answer = request => request.Method != "GET" || !Regex.IsMatch(request.Path, @"^/api/offline-session/\d+/$") ? null
                : linksNeverCome ? (200, "{\"data\":{\"attributes\":{\"offline_urls\":[]}}}")
                : Interlocked.Increment(ref polls) == 1 ? (500, "{}") : null;

            var ended = DownloadEnded(book.Id);
            Tap(BookControl(shelf, book, "NonDownloadedImage"));

            // Waits up to 60 seconds for the attempt to end.
            Assert.True(ended.Wait(TimeSpan.FromSeconds(60)), "the download attempt ends");
            Assert.Equal(linksNeverCome ? BookState.NotDownloaded : BookState.Downloaded, ended.Result.BookState);
            if (linksNeverCome)
            {
                Assert.Equal(StringResources.DownloadingErrorMessage, WaitForAlert().Text);
            }
        }

        [Fact]
        public void DownloadOfABookNoLongerStoredEndsWithAnError()
        {
            Start();
            var ended = DownloadEnded(7999);

            // The download is queued for owned book id 7999 with a composite key built from a new
            // record; the attempt must end NotDownloaded with CommonError.
            AppContainer.Resolve<IDownloadManager>().EnqueBookAndStartDownload(new BookRealmModel { UserEmail = AppFixture.Reader, PlatformOwnedBookId = 7999 }.CreateCompositePK(), 0);

            Assert.Equal(BookState.NotDownloaded, Wait(ended));
            Assert.Equal(DownloadError.CommonError, ended.Result.DownloadError);
        }

        [Fact]
        public void DownloadOverTheDeviceLimitNamesTheOtherDevices()
        {
            try
            {
                var shelf = Start();
                var book = NotDownloaded(shelf, AppFixture.Lighthouse);
                // Two other devices hold offline sessions for the book. The alert must list their
                // descriptions after the limit message, separated by commas.
                HoldOfflineSessions("Kitchen Tablet", "Office Phone");

                Tap(BookControl(shelf, book, "NonDownloadedImage"));

                Assert.Equal((StringResources.ErrorMessageTitle, StringResources.OfflineSessionLimitMessage + "Kitchen Tablet, Office Phone"), WaitForAlert());
                Eventually(() => book.BookState == BookState.NotDownloaded, "the book is back to not downloaded");
            }
            finally
            {
                // Ends the sessions even when an assertion fails, so later tests are not held over
                // the limit.
                EndOfflineSessions();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DownloadStoppedOfflineOrAsleepResumesLater(bool asleep)
        {
            var shelf = Start();
            var book = NotDownloaded(shelf, AppFixture.Lighthouse);

            var ended = DownloadEnded(book.Id);
            Tap(BookControl(shelf, book, "NonDownloadedImage"));
            // Losing the network, or pausing and stopping the activity, ends the attempt as
            // DownloadSuspended.
            Ui(() => Leave(asleep, true));
            Assert.Equal(BookState.DownloadSuspended, Wait(ended));

            // A new waiter is needed because the first one unsubscribed; returning online or to
            // the foreground finishes the download.
            ended = DownloadEnded(book.Id);
            Ui(() => Leave(asleep, false));
            Assert.Equal(BookState.Downloaded, Wait(ended));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DownloadedBookOpensOfflineFromStoredFiles(bool online)
        {
            var web = OpenOffline(online);

            Assert.Contains("<title>The Lighthouse Notebook</title>", Ui(() => web.LoadedPageText));
            var chapter = FromPage(web, AppFixture.ServerUrl + "/rsspineitem/9001/chapter1.xhtml");
            // Stored chapters are served from the cache with the XHTML MIME type, whether or not
            // the device is online.
            Assert.Equal(("FromCache", "application/xhtml+xml"), (Served(chapter), chapter.MimeType));
        }

        /// <summary>
        /// A stored chapter and a stored stylesheet come from the cache; a stylesheet that was
        /// never stored gets a FakeSuccess 200 instead of an error.
        /// </summary>
        [Theory]
        [InlineData("/rsspineitemoffline/9001/chapter1.xhtml", "FromCache")]
        [InlineData("/rscontent/epub/9001/styles/book.css", "FromCache")]
        [InlineData("/rscontent/epub/9001/styles/missing.css", "FakeSuccess")]
        public void OfflineReaderFindsStoredFilesUnderTheirKeys(string path, string served)
        {
            var response = FromPage(OpenOffline(), AppFixture.ServerUrl + path);

            Assert.Equal((served, 200), (Served(response), response.StatusCode));
        }

        [Fact]
        public void FileFailingTwiceLeavesTheDownloadUnfinishedUntilItCanBeFetched()
        {
            var shelf = Start();
            var book = NotDownloaded(shelf, AppFixture.Lighthouse);
            StartAndPause(shelf, book);
            // Removing one file from the fake server's copy of the book makes its fetch fail; the
            // file is put back in finally.
            var files = AlvoVexServer.Store.Current.Data.Books.Single(b => b.OwnedBookId == 7001).Files;
            var lamp = files["images/lamp.png"];
            var tracked = Crashes.TrackedErrors.Count;
            files.Remove("images/lamp.png");
            try
            {
                // The resumed download ends paused, not downloaded.
                Assert.Equal(BookState.DownloadPaused, TapAndWait(shelf, book, "DownloadProgress"));
            }
            finally
            {
                files["images/lamp.png"] = lamp;
            }
            // Two tracked errors for that file's URL, and the other three files stored.
            Assert.Equal(2, Crashes.TrackedErrors.Skip(tracked).Count(e => e.Properties.GetValueOrDefault("Url", "").EndsWith("/images/lamp.png")));
            Assert.Equal(3, StoredFiles().Count);

            // With the file back, resuming finishes the download and all four files are stored.
            Assert.Equal(BookState.Downloaded, TapAndWait(shelf, book, "DownloadProgress"));
            Assert.Equal(4, StoredFiles().Count);
        }

        [Fact]
        public void ActionSheetReadsShowsDetailsAndDeletesTheDownload()
        {
            var shelf = Start();
            var book = NotDownloaded(shelf, AppFixture.Lighthouse);
            Assert.Equal(BookState.Downloaded, TapAndWait(shelf, book, "NonDownloadedImage"));

            var details = FromActionSheet(shelf, book, StringResources.DetailsOption, "BookDetailsPage");
            Assert.Equal(AppFixture.Lighthouse, Find<Label>(details, "BookTitle").Text);
            Assert.Equal("Ada Placeholder", Find<Label>(details, "BookAuthor").Text);
            Assert.Equal("A short made-up book that can be downloaded.", Find<Label>(details, "BookDescription").Text);
            Back(shelf);
            FromActionSheet(shelf, book, StringResources.ReadOption, "BookReaderPage");
            Back(shelf);

            Tap(BookControl(shelf, book, "ShowBookActionSheet"));
            // AnswerLine picks a row on the native action sheet and is polled until the sheet is
            // shown.
            Eventually(() => Host.AnswerLine(StringResources.DeleteDownloadOption), "the Delete Download row");
            Assert.Equal(StringResources.RemoveOfflineContentAlertTitle, WaitForDialog().Title);
            Host.Answer(StringResources.RemoveButtonText);
            // The stored rows and the book's folder must be gone, the state reset, and no offline
            // session left active on the server.
            Eventually(() => StoredFiles().Count == 0 && !Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "7001")), "the stored files are deleted");
            Assert.Equal(BookState.NotDownloaded, book.BookState);
            Assert.Empty(ActiveOfflineSessions());
        }

        [Fact]
        public void ReadingNowTabOpensTheLastBookRead()
        {
            var shelf = Start();
            OpenReader(shelf);
            Back(shelf);

            // The tab opens the book OpenReader opened last.
            TapReadingNowTab();

            var reader = WaitForPage("BookReaderPage");
            Assert.Equal(7002L, Ui(() => Descendants(reader).OfType<ReaderWebView>().Single().BookId));
        }

        /// <summary>
        /// Clicks a fixed position in the native view tree: child 0 under the main page's renderer
        /// holds the tabs, and the click goes to the second child of the first child of its second
        /// child. It depends on that exact nesting.
        /// </summary>
        private static void TapReadingNowTab()
        {
            Ui(() =>
            {
                var tabs = (AViewGroup)((AViewGroup)Xamarin.Forms.Platform.Android.Platform.GetRenderer(Application.Current.MainPage)).GetChildAt(0);
                ((AViewGroup)((AViewGroup)tabs.GetChildAt(1)).GetChildAt(0)).GetChildAt(1).PerformClick();
            });
        }

        private static Page Start()
        {
            StartApp();
            return LogIn();
        }

        private static void Back(Page shelf)
        {
            Host.PressBack();
            Eventually(() => Host.CurrentPage == shelf, "the shelf is shown again");
        }

        private static Page FromActionSheet(Page shelf, BookItemViewModel book, string row, string page)
        {
            Tap(BookControl(shelf, book, "ShowBookActionSheet"));
            Eventually(() => Host.AnswerLine(row), row + " in the action sheet");
            return WaitForPage(page);
        }

        /// <summary>
        /// Downloads the Lighthouse book unless the shelf already shows it downloaded, then sets
        /// network access and opens it in the reader.
        /// </summary>
        private static AWebView OpenOffline(bool online = false)
        {
            var shelf = Start();
            var book = ShelfBook(shelf, AppFixture.Lighthouse);
            if (Ui(() => book.BookState) != BookState.Downloaded)
            {
                Assert.Equal(BookState.Downloaded, TapAndWait(shelf, NotDownloaded(shelf, AppFixture.Lighthouse), "NonDownloadedImage"));
            }
            Connectivity.SetNetworkAccess(online ? NetworkAccess.Internet : NetworkAccess.None);
            return OpenReader(shelf, AppFixture.Lighthouse);
        }

        /// <summary>
        /// Issues the page-side request on a thread-pool thread and blocks until the response is
        /// returned.
        /// </summary>
        private static Response FromPage(AWebView web, string url) => Task.Run(() => web.RequestFromPage(url, "GET", null)).GetAwaiter().GetResult();

        private static string Served(Response response) => response.ResponseHeaders["X-PROXY-SERVED"];

        /// <summary>
        /// Without sleep, only network access is toggled. With sleep, going away pauses then stops
        /// the activity, and coming back starts then resumes it; callers run it on the UI thread.
        /// </summary>
        private static void Leave(bool asleep, bool away)
        {
            if (!asleep)
            {
                Connectivity.SetNetworkAccess(away ? NetworkAccess.None : NetworkAccess.Internet);
            }
            else if (away)
            {
                Host.Activity.PerformPause();
                Host.Activity.PerformStop();
            }
            else
            {
                Host.Activity.PerformStart();
                Host.Activity.PerformResume();
            }
        }

        private static Task<BookDownloadedEventArgs> DownloadEnded(long platformOwnedBookId)
        {
            // RunContinuationsAsynchronously keeps waiting code from running on the thread that
            // raises BookDownloaded.
            var ended = new TaskCompletionSource<BookDownloadedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            var manager = AppContainer.Resolve<IDownloadManager>();
            EventHandler<BookDownloadedEventArgs> handler = null;
            // Events for other books are ignored. The first event for this book removes the
            // handler, so each wait needs a new call.
            handler = (sender, e) =>
            {
                if (e.PlatformOwnedBookId == platformOwnedBookId)
                {
                    manager.BookDownloaded -= handler;
                    ended.TrySetResult(e);
                }
            };
            manager.BookDownloaded += handler;
            return ended.Task;
        }

        private static BookState Wait(Task<BookDownloadedEventArgs> ended)
        {
            // Fails the test if the attempt has not ended within AppFixture.Timeout.
            Assert.True(ended.Wait(AppFixture.Timeout), "the download attempt ends");
            return ended.Result.BookState;
        }

        /// <summary>
        /// Subscribes before tapping, so an event raised during the tap is still seen.
        /// </summary>
        private static BookState TapAndWait(Page shelf, BookItemViewModel book, string automationId)
        {
            var ended = DownloadEnded(book.Id);
            Tap(BookControl(shelf, book, automationId));
            return Wait(ended);
        }

        /// <summary>
        /// Taps download and then the progress control right away, which must end the attempt
        /// paused.
        /// </summary>
        private static void StartAndPause(Page shelf, BookItemViewModel book)
        {
            var ended = DownloadEnded(book.Id);
            Tap(BookControl(shelf, book, "NonDownloadedImage"));
            Tap(BookControl(shelf, book, "DownloadProgress"));
            Assert.Equal(BookState.DownloadPaused, Wait(ended));
        }

        /// <summary>
        /// Paths of the stored offline content rows for owned book 7001, read through a Realm
        /// service that is disposed afterward.
        /// </summary>
        private static List<string> StoredFiles()
        {
            using (var realm = new RealmService<OfflineContent>())
            {
                return realm.GetAll().Where(c => c.PlatformOwnedBookId == 7001).Select(c => c.Path).ToList();
            }
        }

        /// <summary>
        /// Sends JSON and parses the reply, failing the test with the method, path and status code
        /// when the call does not succeed.
        /// </summary>
        private static JsonNode Send(HttpClient client, HttpMethod method, string path, string json)
        {
            var request = new HttpRequestMessage(method, path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            var response = client.SendAsync(request).Result;
            Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode}");
            return JsonNode.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// For each name, registers device info with a fresh UUID, then opens an offline session
        /// for owned book 7001 linked to it by the id the server returned.
        /// </summary>
        private static void HoldOfflineSessions(params string[] devices)
        {
            using (var client = SignedInClient())
            {
                foreach (var device in devices)
                {
                    var info = Send(client, HttpMethod.Post, "api/device-info/", $"{{\"data\":{{\"type\":\"DeviceInfo\",\"attributes\":{{\"device_uuid\":\"{Guid.NewGuid()}\",\"description\":\"{device}\"}}}}}}");
                    Send(client, HttpMethod.Post, "api/offline-session/", $"{{\"data\":{{\"type\":\"OfflineSession\",\"attributes\":{{\"owned_book_id\":7001}},\"relationships\":{{\"device_info\":{{\"data\":{{\"type\":\"DeviceInfo\",\"id\":\"{info["data"]["id"]}\"}}}}}}}}}}");
                }
            }
        }

        /// <summary>
        /// Active offline sessions of the test reader in the fake server's store, with null as the
        /// second argument.
        /// </summary>
        private static List<AlvoVexServer.OfflineSession> ActiveOfflineSessions()
        {
            var store = AlvoVexServer.Store.Current;
            return store.ActiveOfflineSessions(store.FindUser(AppFixture.Reader), null);
        }

    }
}
