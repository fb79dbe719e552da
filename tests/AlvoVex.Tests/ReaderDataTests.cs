/*
 * Covers how the app answers the reader page's bookmark, annotation, location-history and
 * flashcard-deck API calls, from the server or from its local store. Send first records a write's
 * body through the bridge's recordPayload, then issues the request as if from the page, so the app
 * has the body to go with it. Tests go offline or make the fake server fail writes. They then
 * check two things: what the page is told, by listing every page through meta.next, and what the
 * server finally holds, read with a signed-in client. Fresh GUID markers tell each test's objects
 * apart from the rest of the shared server data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using AlvoVex.Services.Implementations;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Android;
using Xunit;
using AWebView = Android.Webkit.WebView;

namespace AlvoVex.Tests
{
    public class ReaderDataTests : AppTest
    {
        /// <summary>
        /// Epub and owner ids written into every list query and request body.
        /// </summary>
        private const long EpubId = 9002;
        private const long OwnerId = 5001;

        [Theory]
        [InlineData("epubbookmark")]
        [InlineData("epubannotation")]
        [InlineData("epublocationhistory")]
        [InlineData("flashcarddeck")]
        public void ReaderCreatesAndListsOnline(string kind)
        {
            var reader = StartAndOpenReader();
            var marker = Guid.NewGuid().ToString("N");

            var (status, created) = Send(reader, "POST", Base(kind), Body(marker));

            // The object is created with 201, its note echoed back, held on the server under the
            // same id, and listed back through the app.
            Assert.Equal(201, status);
            Assert.Equal(marker, (string)JObject.Parse(created)["note"]);
            Assert.Contains(ServerObjects(kind), o => (string)o["note"] == marker && (string)o["id"] == (string)JObject.Parse(created)["id"]);
            Assert.Contains(ListAll(reader, kind), o => (string)o["note"] == marker);
        }

        [Theory]
        [InlineData("epubbookmark", false, true, false)]
        [InlineData("epubannotation", true, true, false)]
        [InlineData("epublocationhistory", true, false, false)]
        [InlineData("epubbookmark", false, true, true)]
        [InlineData("epubannotation", true, true, true)]
        [InlineData("epublocationhistory", true, false, true)]
        public void ChangesMadeOfflineOrFailedByTheServerAreKeptAndReachItLater(string kind, bool changes, bool deletes, bool serverFails)
        {
            var reader = StartAndOpenReader();
            var (kept, gone, added) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
            // The list is fetched once before any writes.
            Send(reader, "GET", List(kind));
            var keptId = (string)JObject.Parse(Send(reader, "POST", Base(kind), Body(kept)).Text)["id"];
            var goneId = (string)JObject.Parse(Send(reader, "POST", Base(kind), Body(gone)).Text)["id"];
            // There are two ways to make later writes fail: the server answers 500 to non-GET
            // requests for this kind, or the device loses network access.
            if (serverFails)
            {
                FailWrites(kind);
            }
            else
            {
                Connectivity.SetNetworkAccess(NetworkAccess.None);
            }

            Send(reader, "POST", Base(kind), Body(added));
            if (changes)
            {
                Send(reader, "PUT", $"{Base(kind)}{keptId}/", Body(kept + "-changed"));
            }
            if (deletes)
            {
                Send(reader, "DELETE", $"{Base(kind)}{goneId}/");
            }

            // Expected notes, sorted as Notes sorts: the added one, the kept one (changed if
            // changes is set), and the gone one unless deletes is set. For example, with changes
            // and deletes both true this holds added and kept-changed.
            var expected = new[] { added, changes ? kept + "-changed" : kept }.Concat(deletes ? new string[0] : new[] { gone }).OrderBy(n => n).ToList();
            // Before any replay, the app's own list already reflects the pending changes.
            Assert.Equal(expected, Notes(ListAll(reader, kind), kept, gone, added));
            // Clears the fault and restores the network. In the server-fail case the network never
            // dropped, so a list request follows the recovery.
            AppFixture.Answer = null;
            Connectivity.SetNetworkAccess(NetworkAccess.Internet);
            if (serverFails)
            {
                Send(reader, "GET", List(kind));
            }
            // Polled because the queued writes reach the server asynchronously.
            Eventually(() => expected.SequenceEqual(Notes(ServerObjects(kind), kept, gone, added)), "the server holds the changes");
        }

        [Theory]
        [InlineData("epubbookmark")]
        [InlineData("epubannotation")]
        [InlineData("epublocationhistory")]
        public void ListThatFailsToLoadLeavesTheStoredRows(string kind)
        {
            var reader = StartAndOpenReader();
            var marker = Guid.NewGuid().ToString("N");
            Send(reader, "POST", Base(kind), Body(marker));
            // From here on, every GET to the kind's base path gets a 500, while other requests get
            // a null override and go through unchanged.
            AppFixture.Answer = request => request.Method == "GET" && request.Path == Base(kind) ? (500, "{}") : null;

            // The server's list fails, yet the app still answers with the stored row.
            Assert.Equal(new[] { marker }, Notes(ListAll(reader, kind), marker));
        }

        [Theory]
        [InlineData("epubbookmark", "DELETE")]
        [InlineData("epubannotation", "PUT")]
        [InlineData("epublocationhistory", "PUT")]
        public void ReplayedCreateIsChangedOfflineByItsServerId(string kind, string method)
        {
            var reader = StartAndOpenReader();
            var (added, other) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
            Send(reader, "GET", List(kind));
            // The first create fails on the server and is kept. Once the fault is cleared, the
            // second create goes through, and the server then holds the first create under an id
            // of its own, read back below.
            FailWrites(kind);
            Send(reader, "POST", Base(kind), Body(added));
            AppFixture.Answer = null;
            Send(reader, "POST", Base(kind), Body(other));
            var serverId = (string)ServerObjects(kind).Single(o => (string)o["note"] == added)["id"];
            Connectivity.SetNetworkAccess(NetworkAccess.None);

            // The offline change is addressed by that server id, which the app has to match to the
            // row it stored locally.
            Send(reader, method, $"{Base(kind)}{serverId}/", Body(added + "-changed"));

            Connectivity.SetNetworkAccess(NetworkAccess.Internet);
            var expected = (method == "DELETE" ? new[] { other } : new[] { added + "-changed", other }).OrderBy(n => n);
            Eventually(() => expected.SequenceEqual(Notes(ServerObjects(kind), added, other)), "the server holds the change");
        }

        /// <summary>
        /// Offline, a DELETE for an id with no stored row gets 204. Online, a PUT for an object
        /// created straight on the server, which the app has never listed, gets 200.
        /// </summary>
        [Theory]
        [InlineData("epubbookmark", "DELETE", false, 204)]
        [InlineData("epubannotation", "DELETE", false, 204)]
        [InlineData("epubannotation", "PUT", true, 200)]
        public void RequestForAnIdWithNoStoredRowIsAnswered(string kind, string method, bool online, int status)
        {
            var reader = StartAndOpenReader();
            // Online, the object is created directly on the server so the app holds no row for it;
            // offline, a made-up id is used.
            var id = online ? (string)JObject.Parse(OnServer(HttpMethod.Post, Base(kind), Body("unseen")))["id"] : "404404";
            var tracked = Crashes.TrackedErrors.Count;
            Connectivity.SetNetworkAccess(online ? NetworkAccess.Internet : NetworkAccess.None);

            Assert.Equal(status, Send(reader, method, $"{Base(kind)}{id}/", Body("changed")).Status);
            // Only errors tracked after the request are examined; none may be a
            // NullReferenceException.
            Assert.DoesNotContain(Crashes.TrackedErrors.Skip(tracked), e => e.Exception is NullReferenceException);
        }

        [Fact]
        public void SyncAtStartFillsTheLocalStoreFromTheServer()
        {
            StartAndOpenReader();
            // The host is stopped first, so that objects created on the server can only reach the
            // local store through the start-up sync.
            Host.Stop();
            var marker = Guid.NewGuid().ToString("N");
            foreach (var kind in StoredKinds.Keys)
            {
                OnServer(HttpMethod.Post, Base(kind), Body(marker));
            }

            StartApp(freshInstall: false);

            // For each stored kind, some row's DataForEreader must contain the marker.
            Eventually(() => StoredKinds.Values.All(model => Stored(model).Any(data => data.Contains(marker))), "the local store holds the server's objects");
        }

        /// <summary>
        /// The bookmark and annotation counts are one more than the limit in their list queries, so
        /// listing them takes a second page.
        /// </summary>
        [Theory]
        [InlineData("epubbookmark", 51)]
        [InlineData("epubannotation", 101)]
        [InlineData("epublocationhistory", 21)]
        public void SyncFollowsMetaNextThroughEveryPage(string kind, int count)
        {
            // The objects exist on the server before the app starts, so the app must follow every
            // page to return them all.
            var marker = Guid.NewGuid().ToString("N");
            for (var i = 0; i < count; i++)
            {
                OnServer(HttpMethod.Post, Base(kind), Body(marker + i));
            }
            var reader = StartAndOpenReader();

            Assert.Equal(count, Notes(ListAll(reader, kind), marker).Count);
        }

        [Theory]
        [InlineData("epubbookmark")]
        [InlineData("epubannotation")]
        [InlineData("epublocationhistory")]
        public void QueuedChangesReachTheServerOnceInTheOrderMadeBeforeNewOnes(string kind)
        {
            var reader = StartAndOpenReader();
            var marker = Guid.NewGuid().ToString("N");
            // Two creates made offline are queued; once back online, a third create and a list
            // follow.
            Connectivity.SetNetworkAccess(NetworkAccess.None);
            Send(reader, "POST", Base(kind), Body(marker + "1"));
            Send(reader, "POST", Base(kind), Body(marker + "2"));

            Connectivity.SetNetworkAccess(NetworkAccess.Internet);
            Send(reader, "POST", Base(kind), Body(marker + "3"));
            Send(reader, "GET", List(kind));

            // Ordered by numeric id, taken as the order the server received them; only this test's
            // notes are kept.
            var onServer = ServerObjects(kind).OrderBy(o => (long)o["id"]).Select(o => (string)o["note"]).Where(n => n?.StartsWith(marker) == true);
            // Each queued create arrived exactly once and before the later create.
            Assert.Equal(new[] { marker + "1", marker + "2", marker + "3" }, onServer);
        }

        [Theory]
        [InlineData("epubbookmark", "DELETE")]
        [InlineData("epubannotation", "PUT")]
        [InlineData("epublocationhistory", "PUT")]
        public void RefusedQueuedChangeIsDroppedAndTheRestReplayed(string kind, string method)
        {
            var reader = StartAndOpenReader();
            var (stale, added) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
            Send(reader, "GET", List(kind));
            // The object is created through the app, then deleted directly on the server, so the
            // queued change to it will be refused.
            var staleId = (string)JObject.Parse(Send(reader, "POST", Base(kind), Body(stale)).Text)["id"];
            OnServer(HttpMethod.Delete, $"{Base(kind)}{staleId}/");
            Connectivity.SetNetworkAccess(NetworkAccess.None);
            // Offline, a change to the deleted object is queued first, then a create after it.
            Send(reader, method, $"{Base(kind)}{staleId}/", Body(stale + "-changed"));
            Send(reader, "POST", Base(kind), Body(added));

            Connectivity.SetNetworkAccess(NetworkAccess.Internet);

            // The refused change is dropped without blocking the create behind it, and the app's
            // list no longer shows the stale object.
            Eventually(() => Notes(ServerObjects(kind), stale, added).SequenceEqual(new[] { added }), "the queued create reaches the server");
            Assert.Equal(new[] { added }, Notes(ListAll(reader, kind), stale, added));
        }

        [Fact]
        public void FlashcardDecksOfflineAreAnEmptyEmulatedList()
        {
            var reader = StartAndOpenReader();
            Connectivity.SetNetworkAccess(NetworkAccess.None);

            var response = reader.RequestFromPage(AppFixture.ServerUrl + List("flashcarddeck"), "GET", null);

            // Offline, the deck list is an emulated 200 whose objects array is empty.
            Assert.Equal(("EmulatedResponse", 200), (response.ResponseHeaders["X-PROXY-SERVED"], response.StatusCode));
            Assert.Empty(JObject.Parse(new StreamReader(response.Data).ReadToEnd())["objects"]);
        }

        /// <summary>
        /// Maps each locally stored API kind to the name of its Realm model class; flashcard decks
        /// have no entry.
        /// </summary>
        private static readonly Dictionary<string, string> StoredKinds = new Dictionary<string, string>
        {
            ["epubbookmark"] = "BookmarkRealmModel",
            ["epubannotation"] = "AnnotationRealmModel",
            ["epublocationhistory"] = "LocationHistoryRealmModel",
        };

        /// <summary>
        /// The model type is known only by name, so reflection builds RealmService for it and calls
        /// GetAll with null. Returns each row's DataForEreader, and the service is disposed on
        /// return.
        /// </summary>
        private static List<string> Stored(string model)
        {
            var type = typeof(App).Assembly.GetType("AlvoVex.Models.RealmModels." + model);
            var service = Activator.CreateInstance(typeof(RealmService<>).MakeGenericType(type));
            using var _ = (IDisposable)service;
            var all = (System.Collections.IEnumerable)service.GetType().GetMethod("GetAll").Invoke(service, new object[] { null });
            return all.Cast<object>().Select(o => (string)type.GetProperty("DataForEreader").GetValue(o)).ToList();
        }

        /// <summary>
        /// Keeps the non-null notes that start with any marker, sorted. Markers match as prefixes,
        /// so the marker kept also matches kept-changed.
        /// </summary>
        private static List<string> Notes(IEnumerable<JObject> objects, params string[] markers) =>
            objects.Select(o => (string)o["note"]).Where(n => markers.Any(m => n != null && n.StartsWith(m))).OrderBy(n => n).ToList();

        private static string Base(string kind) => $"/api/v2/{kind}/";

        /// <summary>
        /// Every non-GET request whose path lies under the kind's base segment gets a 500. The
        /// trailing slash is trimmed so that the segment check matches both the base path and item
        /// paths below it.
        /// </summary>
        private static void FailWrites(string kind) => AppFixture.Answer = request => request.Method != "GET" && request.Path.StartsWithSegments(Base(kind).TrimEnd('/')) ? (500, "{}") : null;

        /// <summary>
        /// The first list page for each kind, in the form the reader sends it; the default arm
        /// covers flashcard decks.
        /// </summary>
        private static string List(string kind) => kind switch
        {
            "epubbookmark" => $"{Base(kind)}?limit=50&offset=0&spine_entry__epub={EpubId}",
            "epubannotation" => $"{Base(kind)}?limit=100&offset=0&owner={OwnerId}&spine_entry__epub={EpubId}",
            "epublocationhistory" => $"{Base(kind)}?epub={EpubId}&owner={OwnerId}",
            _ => $"{Base(kind)}?limit=50&offset=0&epub={EpubId}",
        };

        private static string Body(string marker) => new JObject { ["epub"] = $"/api/v2/epub/{EpubId}/", ["note"] = marker }.ToString();

        /// <summary>
        /// Returns the status and body text; a response with no data reads as empty text.
        /// </summary>
        private static (int Status, string Text) Send(AWebView reader, string method, string path, string body = null)
        {
            if (body != null)
            {
                // Writes carry their body through the bridge, since the request below sends only
                // the method, path and headers.
                reader.CallJavascriptInterface("AlvoVexMobileAppInterface", "recordPayload", method, path, body);
            }
            var headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" };
            var response = reader.RequestFromPage(AppFixture.ServerUrl + path, method, headers);
            using var text = new StreamReader(response.Data ?? new MemoryStream());
            return (response.StatusCode, text.ReadToEnd());
        }

        /// <summary>
        /// Follows meta.next until it is null, sending each next path through the page and
        /// collecting the objects of every page.
        /// </summary>
        private static List<JObject> ListAll(AWebView reader, string kind)
        {
            var objects = new List<JObject>();
            for (var path = List(kind); path != null;)
            {
                var page = JObject.Parse(Send(reader, "GET", path).Text);
                objects.AddRange(page["objects"].Cast<JObject>());
                path = (string)page["meta"]["next"];
            }
            return objects;
        }

        private static List<JObject> Objects(string list) => JObject.Parse(list)["objects"].Cast<JObject>().ToList();

        /// <summary>
        /// Goes straight to the server with a signed-in client, bypassing the app; blocks for the
        /// reply and returns its body whatever the status.
        /// </summary>
        private static string OnServer(HttpMethod method, string path, string body = null)
        {
            using var server = SignedInClient();
            var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            return server.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Reads the kind's objects for the test epub straight from the server, with limit=0 in the
        /// query.
        /// </summary>
        private static List<JObject> ServerObjects(string kind) => Objects(OnServer(HttpMethod.Get, $"{Base(kind)}?limit=0&epub={EpubId}"));
    }
}
