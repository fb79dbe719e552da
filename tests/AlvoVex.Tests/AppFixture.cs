using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using AlvoVex.Controls;
using AlvoVex.Models.RealmModels;
using AlvoVex.Resources;
using AlvoVex.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using AWebView = Android.Webkit.WebView;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlvoVex.Tests
{
    /// <summary>
    /// The stand-in server on a free local port, with the app pointed at it and given a data
    /// folder of its own; the app itself is started by each test, as the launcher starts it.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        public const string Reader = "reader@alvovex.test";
        public const string ReaderPassword = "shelf-reader-1";
        public const string Secure = "secure@alvovex.test";
        public const string SecurePassword = "two-factor-2";
        public const string SecureCode = "246810";

        public const string Lighthouse = "The Lighthouse Notebook";
        public const string Rivers = "Notes on Rivers";
        public const string Lapsed = "A Lapsed Subscription";

        public static string ServerUrl { get; private set; }

        /// <summary>
        /// When it gives an answer for a request, the server sends that status and body instead
        /// of handling the request, as a failing server would.
        /// </summary>
        public static Func<HttpRequest, (int Status, string Body)?> Answer { get; set; }

        private readonly WebApplication _server;

        /// <summary>
        /// Runs when the test assembly loads, before any of the app's settings are read.
        /// </summary>
        [ModuleInitializer]
        internal static void PointAppAtServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ServerUrl = $"https://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            Environment.SetEnvironmentVariable("ALVOVEX_PLATFORM_URL", ServerUrl);
            Environment.SetEnvironmentVariable("ALVOVEX_STORE_URL", ServerUrl);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "alvovex-tests-" + Guid.NewGuid().ToString("N")));
        }

        public AppFixture()
        {
            _server = AlvoVexServer.Server.Build(new[] { "--urls", ServerUrl, "--Logging:LogLevel:Default=Warning" });
            _server.Use(async (context, next) =>
            {
                var answer = Answer?.Invoke(context.Request);
                if (answer == null)
                {
                    await next();
                    return;
                }
                context.Response.StatusCode = answer.Value.Status;
                context.Response.ContentType = "application/vnd.api+json";
                await context.Response.WriteAsync(answer.Value.Body);
            });
            _server.StartAsync().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            Host.Stop();
            _server.StopAsync().GetAwaiter().GetResult();
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>
    /// What a person does with the running app: start it, type, tap, answer alerts.
    /// </summary>
    [Collection("App")]
    public abstract class AppTest : IDisposable
    {
        protected AppTest()
        {
            Connectivity.SetNetworkAccess(NetworkAccess.Internet);
        }

        public virtual void Dispose()
        {
            AppFixture.Answer = null;
            Host.Stop();
        }

        /// <summary>
        /// Starts the app as the launcher does; a fresh install has no preferences.
        /// </summary>
        protected static Page StartApp(bool freshInstall = true, bool tablet = false)
        {
            Host.Stop();
            if (freshInstall)
            {
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Preferences.json"));
            }
            Host.Start(tablet);
            if (freshInstall)
            {
                // The server's release info names a newer optional version: a new install is told
                // once, and the alert is closed as a person would close it.
                Assert.Equal(StringResources.UpdateAvailableTitle, WaitForAlert().Title);
                CloseAlert();
            }
            return Host.CurrentPage;
        }

        protected static Page WaitForPage(string typeName) => Host.WaitForPage(typeName, AppFixture.Timeout);

        protected static HostDialog WaitForDialog() => Host.WaitForDialog(AppFixture.Timeout);

        protected static void Eventually(Func<bool> condition, string what)
        {
            if (!SpinWait.SpinUntil(condition, AppFixture.Timeout))
            {
                throw new TimeoutException("Not reached: " + what);
            }
        }

        protected static T Ui<T>(Func<T> function) => Host.InvokeOnUi(function);

        protected static void Ui(Action action) => Host.InvokeOnUi(action);

        protected static IEnumerable<Element> Descendants(Element element)
        {
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                yield return child;
                foreach (var descendant in Descendants(child))
                {
                    yield return descendant;
                }
            }
        }

        protected static T Find<T>(Element root, string automationId) where T : Element
        {
            return Ui(() => Descendants(root).OfType<T>().First(e => e.AutomationId == automationId));
        }

        /// <summary>
        /// Types into the field as the keyboard does: the text entry inside it changes.
        /// </summary>
        protected static void Type(View field, string text)
        {
            Ui(() => (field as Entry ?? Descendants(field).OfType<Entry>().First()).Text = text);
        }

        protected static void Tap(View view)
        {
            Ui(() =>
            {
                if (view is Button button)
                {
                    ((IButtonController)button).SendClicked();
                    return;
                }
                foreach (var recognizer in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                {
                    recognizer.SendTapped(view);
                }
            });
        }

        /// <summary>
        /// Waits for the app's own alert (a popup) and reads its title and text.
        /// </summary>
        protected static (string Title, string Text) WaitForAlert()
        {
            var alert = WaitForPage("CustomAlertPage");
            return Ui(() => (Find<Label>(alert, "AlertTitle").Text, Find<Label>(alert, "AlertText").Text ?? Find<Label>(alert, "AlertText").FormattedText?.ToString()));
        }

        /// <summary>
        /// Taps the named button of the app's alert on screen (its only button when none is named).
        /// </summary>
        protected static void CloseAlert()
        {
            var alert = Host.CurrentPage;
            Tap(Find<Button>(alert, "AlertButton"));
            Eventually(() => Host.CurrentPage != alert, "the alert closes");
        }

        /// <summary>
        /// Logs in through the login page, answering the update alert a first start may show.
        /// </summary>
        protected static Page LogIn(string email = AppFixture.Reader, string password = AppFixture.ReaderPassword)
        {
            var page = WaitForPage("LoginPage");
            Type(Find<View>(page, "LoginEntry"), email);
            Type(Find<View>(page, "PasswordEntry"), password);
            Tap(Find<Button>(page, "LoginButton"));
            return WaitForPage("ShelfPage");
        }

        /// <summary>
        /// Waits for the book with that title to be on the shelf.
        /// </summary>
        protected static BookItemViewModel ShelfBook(Page shelf, string title)
        {
            var list = Find<ListView>(shelf, "Books");
            BookItemViewModel book = null;
            Eventually(() => (book = Ui(() => ((IEnumerable<BookItemViewModel>)list.ItemsSource)?.FirstOrDefault(b => b.Title == title))) != null, title + " on the shelf");
            return book;
        }

        /// <summary>
        /// The control with that automation id in the book's row on the shelf.
        /// </summary>
        protected static View BookControl(Page shelf, BookItemViewModel book, string automationId)
        {
            var list = Find<ListView>(shelf, "Books");
            return Find<View>(Ui(() => ((ITemplatedItemsView<Cell>)list).TemplatedItems.First(c => c.BindingContext == book)), automationId);
        }

        /// <summary>
        /// Taps the book's row: the shelf's native list is clicked at that row.
        /// </summary>
        protected static void TapBook(Page shelf, BookItemViewModel book)
        {
            var list = Find<ListView>(shelf, "Books");
            Ui(() => ((ListViewRenderer)Xamarin.Forms.Platform.Android.Platform.GetRenderer(list)).Control.PerformItemClick(((IList<BookItemViewModel>)list.ItemsSource).IndexOf(book)));
        }

        /// <summary>
        /// Taps the book on the shelf and waits for the reader's page to load in its web view.
        /// </summary>
        protected static AWebView OpenReader(Page shelf, string title = AppFixture.Rivers)
        {
            TapBook(shelf, ShelfBook(shelf, title));
            var reader = WaitForPage("BookReaderPage");
            AWebView web = null;
            Eventually(() => (web = Ui(() => ((WebViewRenderer)Xamarin.Forms.Platform.Android.Platform.GetRenderer(Descendants(reader).OfType<ReaderWebView>().First()))?.Control)) != null
                && Ui(() => web.LoadedResponse) != null, "the reader page loads");
            return web;
        }

        /// <summary>
        /// Ends every offline session the reader holds on the server, whichever device opened it.
        /// </summary>
        protected static void EndOfflineSessions()
        {
            var store = AlvoVexServer.Store.Current;
            foreach (var session in store.ActiveOfflineSessions(store.FindUser(AppFixture.Reader), null))
            {
                store.EndOfflineSession(session, DateTimeOffset.UtcNow);
            }
        }

        /// <summary>
        /// Waits for the book on the shelf, with its download deleted and no offline session held.
        /// </summary>
        protected static BookItemViewModel NotDownloaded(Page shelf, string title)
        {
            EndOfflineSessions();
            var book = ShelfBook(shelf, title);
            if (Ui(() => book.BookState) != BookState.NotDownloaded)
            {
                Host.RunOnUi(() => book.DeleteOfflineContent()).Wait(AppFixture.Timeout);
            }
            Assert.Equal(BookState.NotDownloaded, Ui(() => book.BookState));
            return book;
        }

        /// <summary>
        /// Starts the app, logs in and opens the book in the reader.
        /// </summary>
        protected static AWebView StartAndOpenReader(string title = AppFixture.Rivers)
        {
            StartApp();
            return OpenReader(LogIn(), title);
        }

        /// <summary>
        /// A JWT with that payload, in the three base64url parts; its signature is never checked by the app.
        /// </summary>
        protected static string UnsignedJwt(string payload)
        {
            static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return Part("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + Part(payload) + ".c2ln";
        }

        /// <summary>
        /// A client of the stand-in server signed in as the reader, the way the app logs in:
        /// the CSRF token first, then the JWT.
        /// </summary>
        protected static HttpClient SignedInClient()
        {
            var client = new HttpClient { BaseAddress = new Uri(AppFixture.ServerUrl + "/") };
            var me = JsonNode.Parse(client.GetStringAsync("services/account/user/me").Result);
            var csrf = (string)me["data"]["attributes"]["csrf_token"];
            var login = new HttpRequestMessage(HttpMethod.Post, "services/account/login?get_jwt=true")
            {
                Content = new StringContent(new JsonObject { ["email"] = AppFixture.Reader, ["password"] = AppFixture.ReaderPassword }.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            login.Headers.Add("X-CSRFTOKEN", csrf);
            login.Headers.Add("Cookie", "csrftoken=" + csrf);
            var jwt = (string)JsonNode.Parse(client.SendAsync(login).Result.Content.ReadAsStringAsync().Result)["data"]["jwt"];
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
            return client;
        }
    }
}
