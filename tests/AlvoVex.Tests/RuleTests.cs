/*
 * Tests the app's rules for JWT expiry, reader start URLs, network error parsing, merging the
 * server shelf into stored books, review prompt timing and all-or-nothing Realm writes. Most tests
 * call StartApp first, and the shelf and URL tests then read results back from the Realm store
 * through Stored. Books are keyed by CreateCompositePK, which appends the platform book id to the
 * user email, as AppFixture.Reader + "7999" shows. The shelf test changes shared stored state and
 * puts one book back in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;
using Newtonsoft.Json;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace AlvoVex.Tests
{
    public class RuleTests : AppTest
    {
        /// <summary>
        /// Query string the reader URL methods are expected to append: a label for the return
        /// button and a return URL in the app's own scheme.
        /// </summary>
        private const string Back = "back_to_label=Back%20to%20Shelf&back_to_url=alvovex://back";

        /// <summary>
        /// Resolved from the container on each access, so it reaches whatever preferences StartApp
        /// registered.
        /// </summary>
        private static IPreferences Preferences => AppContainer.Resolve<IPreferences>();

        /// <summary>
        /// Opens a short-lived Realm service and returns the ConvertToDtoObject result for the key,
        /// or null when no record has it.
        /// </summary>
        private static BookRealmModel Stored(string key)
        {
            using (var realm = new RealmService<BookRealmModel>())
            {
                return realm.Find(key)?.ConvertToDtoObject();
            }
        }

        [Fact]
        public void JwtIsExpiredOnlyPastItsExp()
        {
            StartApp();
            // Logging in stores a real token under JWTTokenKey, and the first assertion expects it
            // not to be expired.
            LogIn();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            Assert.False(JwtDecoder.IsExpired(Preferences.Get(PreferencesConstants.JWTTokenKey, "")));
            // A fractional exp one minute in the past must still count as expired, so the decoder
            // has to accept a decimal exp.
            Assert.True(JwtDecoder.IsExpired(UnsignedJwt($"{{\"exp\":{now - 60}.7}}")));
            Assert.False(JwtDecoder.IsExpired(UnsignedJwt($"{{\"exp\":{now + 60}}}")));
            // A payload with no exp claim is treated as never expiring.
            Assert.False(JwtDecoder.IsExpired(UnsignedJwt("{\"sub\":\"1\"}")));
            // A token with only two dot-separated parts is rejected with its own exception type
            // before any decoding.
            Assert.Throws<InvalidTokenPartsException>(() => JwtDecoder.IsExpired("header.payload"));
            // Three parts with a payload that is not valid encoded JSON must fail, though the
            // exception type is left open.
            Assert.ThrowsAny<Exception>(() => JwtDecoder.IsExpired("a.bcdef.c"));
        }

        /// <summary>
        /// Cases: a URL that already has a query gets "&amp;" plus Back, one without gets "?" plus
        /// Back, a nonzero session id adds offlineSessionId, and a null ReaderUrl falls back to
        /// "/r/s/0/doc/{EpubId}/?mobileApp".
        /// </summary>
        [Theory]
        [InlineData("/r/s/0/doc/9001/?mobileApp", 0L, "/r/s/0/doc/9001/?mobileApp&" + Back)]
        [InlineData("/r/s/0/doc/9001/", 0L, "/r/s/0/doc/9001/?" + Back)]
        [InlineData("/r/s/0/doc/9001/?mobileApp", 42L, "/r/s/0/doc/9001/?mobileApp&" + Back + "&offlineSessionId=42")]
        [InlineData(null, 42L, "/r/s/0/doc/9001/?mobileApp&" + Back + "&offlineSessionId=42")]
        public void ReaderStartUrlAddsBackParametersAndOfflineSession(string readerUrl, long offlineSessionId, string expected)
        {
            StartApp();
            var book = new BookRealmModel { UserEmail = "url@alvovex.test", PlatformOwnedBookId = 8001, EpubId = 9001, ReaderUrl = readerUrl, OfflineSessionId = offlineSessionId }.CreateCompositePK();
            using (var realm = new RealmService<BookRealmModel>())
            {
                // The book is saved first because the offline URL method writes the fallback
                // ReaderUrl back to the stored record, which is checked below.
                Assert.True(realm.Upsert(book.ConvertToDtoObject()));
            }

            Assert.Equal(AppFixture.ServerUrl + expected, Settings.GetOfflineReaderStartUrl(book));
            // For the null case this shows the fallback built from EpubId 9001 was persisted on
            // the book.
            Assert.Equal(readerUrl ?? "/r/s/0/doc/9001/?mobileApp", Stored(book.CompositePK).ReaderUrl);
            // The online method takes only a reader URL, so it is compared only where no offline
            // session id would be appended.
            if (offlineSessionId == 0)
            {
                Assert.Equal(AppFixture.ServerUrl + expected, Settings.GetOnlineReaderStartUrl(readerUrl));
            }
        }

        [Fact]
        public void OfflineReaderStartUrlWithoutReaderUrlOrEpubIsReported()
        {
            StartApp();
            // With neither ReaderUrl nor EpubId set, no fallback URL can be built.
            var book = new BookRealmModel { UserEmail = "url@alvovex.test", PlatformOwnedBookId = 8002 }.CreateCompositePK();

            var error = Assert.Throws<Exception>(() => Settings.GetOfflineReaderStartUrl(book));

            Assert.IsType<NullReferenceException>(error.InnerException);
            // The inner failure must also be recorded through the crash reporter, not only thrown.
            Assert.Contains(Microsoft.AppCenter.Crashes.Crashes.TrackedErrors, e => e.Exception == error.InnerException);
        }

        /// <summary>
        /// Cases: error_message beats message, an errors object falls back to message, a non-JSON
        /// body uses the status reason phrase, a 403 with detail too_many marks the session limit,
        /// and a 401 marks expiry only for the localhost host, matched without regard to case.
        /// </summary>
        [Theory]
        [InlineData(400, "localhost", "{\"error_message\":\"first\",\"message\":\"second\"}", "first", false, false)]
        [InlineData(400, "localhost", "{\"errors\":{\"email\":[\"bad\"]},\"message\":\"second\"}", "second", false, false)]
        [InlineData(500, "localhost", "<html>oops</html>", "Internal Server Error", false, false)]
        [InlineData(403, "localhost", "{\"errors\":[{\"detail\":\"too_many\",\"status\":\"403\"}]}", "Forbidden", true, false)]
        [InlineData(401, "LOCALHOST", "{\"detail\":\"expired\"}", "Unauthorized", false, true)]
        [InlineData(401, "elsewhere.example", "{\"detail\":\"expired\"}", "Unauthorized", false, false)]
        public void NetworkResponseReadsErrorsAndSessionLimit(int status, string host, string body, string message, bool sessionLimit, bool authExpired)
        {
            var response = new NetworkResponse();
            response.SetResponse(new HttpResponseMessage((HttpStatusCode)status)
            {
                Content = new StringContent(body),
                RequestMessage = new HttpRequestMessage(HttpMethod.Get, $"https://{host}:5443/api/offline-session/")
            }).GetAwaiter().GetResult();

            Assert.True(response.IsErrorOccured());
            Assert.Equal(message, response.Error.Message);
            // The raw body is kept unchanged whether or not it parsed as JSON.
            Assert.Equal(body, response.Error.ResponseBodyString);
            Assert.Equal(sessionLimit, response.IsSessionLimitErrorOccured());
            Assert.Equal(authExpired, response.IsAuthenticationExpired());
        }

        [Fact]
        public void ShelfStoresTheServersAssetsAsBooks()
        {
            StartApp();
            var key = BookRealmModel.CreateCompositePK(AppFixture.Reader, 7001);
            using (var realm = new RealmService<BookRealmModel>())
            {
                // Seeds three stored books: 7001, which the server still lists; 7002, which the
                // server now marks as withdrawn; and 7999, which the server no longer lists.
                Assert.True(realm.UpsertCollection(new[]
                {
                    new BookRealmModel { UserEmail = AppFixture.Reader, PlatformOwnedBookId = 7001, Title = "Old title", DownloadForOffline = true, BookState = BookState.Downloaded }.CreateCompositePK(),
                    new BookRealmModel { UserEmail = AppFixture.Reader, PlatformOwnedBookId = 7002, Title = "Withdrawn", DownloadForOffline = true, BookState = BookState.Downloaded }.CreateCompositePK(),
                    new BookRealmModel { UserEmail = AppFixture.Reader, PlatformOwnedBookId = 7999, Title = "Returned" }.CreateCompositePK(),
                }));
            }
            try
            {
                LogIn();
                // The merge runs after login without being awaited, so the test polls until 7999
                // is gone and 7003 has arrived.
                Eventually(() => Stored(AppFixture.Reader + "7999") == null && Stored(AppFixture.Reader + "7003") != null, "the shelf is merged");

                var kept = Stored(key);
                // Server fields replace the old title, while the local offline flag and Downloaded
                // state are kept.
                Assert.Equal(("The Lighthouse Notebook", "Ada Placeholder", 3001L, true), (kept.Title, kept.Author, kept.BookId, kept.DownloadForOffline));
                Assert.Equal(BookState.Downloaded, kept.BookState);
                Assert.Null(kept.ExpirationDate);

                var withdrawn = Stored(AppFixture.Reader + "7002");
                // A withdrawn asset loses its offline download and drops to OnlineOnly, with the
                // server's expiration date applied.
                Assert.Equal(("Notes on Rivers", false, BookState.OnlineOnly), (withdrawn.Title, withdrawn.DownloadForOffline, withdrawn.BookState));
                Assert.Equal(new DateTimeOffset(2046, 6, 30, 0, 0, 0, TimeSpan.Zero), withdrawn.ExpirationDate);

                var added = Stored(AppFixture.Reader + "7003");
                // A new asset is created from the server data, including its org id, print
                // allowance, sample range and ISBN map.
                Assert.Equal(("A Lapsed Subscription", "Cleo Example", 3003L, 11L), (added.Title, added.Author, added.BookId, added.OrgId));
                Assert.Equal((true, BookState.NotDownloaded), (added.DownloadForOffline, added.BookState));
                Assert.Equal(new DateTimeOffset(2024, 1, 31, 0, 0, 0, TimeSpan.Zero), added.ExpirationDate);
                Assert.Equal((100d, 10d, "1-10", 3L), (added.OfflinePercent, added.PrintAllowancePercent, added.PrintAllowanceRange, added.SamplePageEnd));
                Assert.Equal("9780000000003", added.ISBNs["ISBN13"]);

                using (var realm = new RealmService<BookRealmModel>())
                {
                    // Switches 7003 to online only, to check that a fresh subscription fetch sets
                    // the offline grant again.
                    realm.UpdateFields(realm.Find(AppFixture.Reader + "7003"), b => (b.DownloadForOffline, b.BookState) = (false, BookState.OnlineOnly));
                }
                // GetSubscriptions is started on the UI thread and waited on for at most the
                // fixture timeout.
                Host.RunOnUi(() => AppContainer.Resolve<IBookService>().GetSubscriptions()).Wait(AppFixture.Timeout);
                var granted = Stored(AppFixture.Reader + "7003");
                Assert.Equal((true, BookState.NotDownloaded), (granted.DownloadForOffline, granted.BookState));
            }
            finally
            {
                using (var realm = new RealmService<BookRealmModel>())
                {
                    // Puts book 7001 back to NotDownloaded in the shared store, even when an
                    // assertion above fails.
                    realm.UpdateFields(realm.Find(key), b => b.BookState = BookState.NotDownloaded);
                }
            }
        }

        /// <summary>
        /// Example: 12 starts with reviews 40, 100 and 366 days ago shows the prompt, but 365 does
        /// not; with two reviews, the newer must be at least 30 days old.
        /// </summary>
        [Theory]
        [InlineData(10, true, new int[0], true)]
        [InlineData(9, true, new int[0], false)]
        [InlineData(10, false, new int[0], false)]
        [InlineData(12, true, new[] { 29, 200 }, false)]
        [InlineData(12, true, new[] { 30, 200 }, true)]
        [InlineData(12, true, new[] { 40, 100, 365 }, false)]
        [InlineData(12, true, new[] { 40, 100, 366 }, true)]
        public void ReviewPromptNeedsStartsClosedReaderAndSpacing(int starts, bool closedReader, int[] daysAgo, bool expected)
        {
            StartApp();
            Preferences.Set(PreferencesConstants.AppStartCountKey, starts);
            Preferences.Set(PreferencesConstants.HasClosedReaderOnceKey, closedReader);
            Preferences.Remove(PreferencesConstants.ReviewDatesJSONStringKey);
            // daysAgo lists the newest first, so it is reversed to register dates from oldest to
            // newest.
            foreach (var days in daysAgo.Reverse())
            {
                ReviewServiceHelper.RegisterReviewDate(DateTime.Today.AddDays(-days));
            }

            Assert.Equal(expected, ReviewServiceHelper.ShouldShowReview);

            ReviewServiceHelper.RegisterReviewDate(DateTime.Today);
            var kept = JsonConvert.DeserializeObject<List<DateTime>>(Preferences.Get(PreferencesConstants.ReviewDatesJSONStringKey, ""));
            // After today's entry, at most three dates are kept: the two newest earlier ones and
            // today.
            Assert.Equal(daysAgo.Take(2).Reverse().Select(d => DateTime.Today.AddDays(-d)).Append(DateTime.Today), kept);
            // A review registered today always blocks the prompt.
            Assert.False(ReviewServiceHelper.ShouldShowReview);
        }

        [Fact]
        public void RealmServiceWritesWholeOrNothing()
        {
            StartApp();
            var first = new BookRealmModel { UserEmail = "realm@alvovex.test", PlatformOwnedBookId = 1, Title = "One" }.CreateCompositePK();
            using (var realm = new RealmService<BookRealmModel>())
            {
                var failures = new List<Exception>();
                // A batch with a null entry fails as a whole and reports one AggregateException
                // holding one inner error.
                Assert.False(realm.UpsertCollection(new[] { first, null }, failures.Add));
                Assert.Single(((AggregateException)Assert.Single(failures)).InnerExceptions);
                Assert.Same(first, realm.Find(first.CompositePK));

                Assert.True(realm.Upsert(new BookRealmModel { UserEmail = "realm@alvovex.test", PlatformOwnedBookId = 1, Title = "Two" }.CreateCompositePK()));
                // first is the managed object, so an upsert under the same key changes its title
                // in place.
                Assert.Equal("Two", first.Title);
                // An UpdateFields call nested inside another one on the same object must also
                // succeed.
                Assert.True(realm.UpdateFields(first, b =>
                {
                    b.Title = "Three";
                    Assert.True(realm.UpdateFields(b, inner => inner.Author = "Nested"));
                }));

                Exception failure = null;
                // A throwing update returns false and passes its exception to the handler, and
                // "Lost" is not kept, as the stored title below shows.
                Assert.False(realm.UpdateFields(first, b =>
                {
                    b.Title = "Lost";
                    throw new InvalidOperationException("write fails");
                }, e => failure = e));
                Assert.IsType<InvalidOperationException>(failure);
                // Deleting a key that does not exist returns false.
                Assert.False(realm.Delete("realm@alvovex.test404"));
            }

            var stored = Stored(first.CompositePK);
            Assert.Equal(("Three", "Nested"), (stored.Title, stored.Author));
            using (var realm = new RealmService<BookRealmModel>())
            {
                // After all the writes, only one record exists under this test's email.
                Assert.Single(realm.GetAll(b => b.UserEmail.StartsWith("realm@")));
            }
        }
    }
}
