using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using AlvoVex.Resources;
using Microsoft.AspNetCore.Builder;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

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

        public static string ServerUrl { get; private set; }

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
    }
}
