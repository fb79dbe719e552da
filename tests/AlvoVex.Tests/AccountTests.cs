/*
 * Each test drives the running app's login, two-factor, forgot-password and shelf pages the way a
 * person would, starting it through AppTest. It then checks the alerts, field errors and current
 * page that follow. Shelf checks compare the app's book view models with the books array in
 * data.json, which the tests treat as what the server sends. Values the app fills in later are
 * polled with Eventually, and every read or change of a control goes through Ui.
 */
using System;
using System.IO;
using System.Linq;
using AlvoVex.Controls;
using AlvoVex.Models.Exceptions;
using AlvoVex.Models.RealmModels;
using AlvoVex.Resources;
using AlvoVex.Services.Implementations;
using AlvoVex.ViewModels;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace AlvoVex.Tests
{
    public class AccountTests : AppTest
    {
        /// <summary>
        /// The file is parsed again on every access. Shelf checks match each entry to a book by
        /// owned_book_id.
        /// </summary>
        private static JArray ServerBooks => (JArray)JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))["books"];

        /// <summary>
        /// Theories pass resource names rather than texts so their InlineData stays constant. A
        /// null name gives null, meaning no text is expected.
        /// </summary>
        private static string Text(string resourceName) => resourceName == null ? null : StringResources.ResourceManager.GetString(resourceName);

        /// <summary>
        /// A field's error is the text of the one Label among its descendants. Single throws if the
        /// field has none or several.
        /// </summary>
        private static string ErrorShown(View field) => Ui(() => Descendants(field).OfType<Label>().Single().Text);

        private static BookItemViewModel[] ShelfBooks(Page shelf)
        {
            var model = Ui(() => (ShelfViewModel)shelf.BindingContext);
            // Waits until the count matches the server's list, so a partly loaded shelf is never
            // returned.
            Eventually(() => Ui(() => model.BooksSource.Count) == ServerBooks.Count, "the server's books are on the shelf");
            return Ui(() => model.BooksSource.ToArray());
        }

        /// <summary>
        /// Logs in as the two-factor account, then enters the given code. The two-factor page is
        /// returned so the caller can check what follows.
        /// </summary>
        private static Page LogInWithCode(string code)
        {
            StartApp();
            var login = WaitForPage("LoginPage");
            Type(Find<View>(login, "LoginEntry"), AppFixture.Secure);
            Type(Find<View>(login, "PasswordEntry"), AppFixture.SecurePassword);
            Tap(Find<Button>(login, "LoginButton"));
            var page = WaitForPage("TwoFactorLoginPage");
            // The code field has no automation id here; it is found as the only LoginEntry on the
            // page.
            Type(Ui(() => Descendants(page).OfType<LoginEntry>().Single()), code);
            Tap(Ui(() => Descendants(page).OfType<Button>().Single()));
            return page;
        }

        [Fact]
        public void LogInPutsTheServersBooksOnTheShelf()
        {
            StartApp();

            var books = ShelfBooks(LogIn()).ToDictionary(b => b.Id);

            foreach (var server in ServerBooks)
            {
                var book = books[(long)server["owned_book_id"]];
                // An offline_percent of 1 or more means downloadable. Below that, for example 0,
                // the book must be online only and show the non-downloadable image.
                var downloadable = (int)server["drm"]["offline_percent"] >= 1;
                Assert.Equal(((string)server["title"], (string)server["author"]), (book.Title, book.BookModel.Author));
                Assert.Equal(downloadable, book.BookModel.DownloadForOffline);
                Assert.Equal(!downloadable, book.BookState == BookState.OnlineOnly);
                Assert.Equal(!downloadable, book.NonDownloadableImageShouldBeVisible);
                Assert.Equal((DateTimeOffset?)server["expiration_date"], book.BookModel.ExpirationDate);
                // A null expiration_date must give the lifetime-access text. Any date must start
                // with the access-available-until text.
                Assert.StartsWith(server["expiration_date"].Type == JTokenType.Null ? StringResources.LifetimeAccess : StringResources.AccessAvailableUntil, book.AccessDisplayString);
            }
        }

        /// <summary>
        /// With a wrong password only the password is marked. With a blank email, emailValid is
        /// still true and the email shows no error, while the password shows the same invalid
        /// message.
        /// </summary>
        [Theory]
        [InlineData(AppFixture.Reader, "not-the-password", false, null, nameof(StringResources.UserPasswordIsInvalidMessage))]
        [InlineData("   ", AppFixture.ReaderPassword, true, null, nameof(StringResources.UserPasswordIsInvalidMessage))]
        public void RefusedLoginIsMarkedOnTheForm(string email, string password, bool emailValid, string emailError, string passwordError)
        {
            StartApp();
            var page = WaitForPage("LoginPage");
            var emailField = Find<View>(page, "LoginEntry");
            var passwordField = Find<View>(page, "PasswordEntry");

            Type(emailField, email);
            Type(passwordField, password);
            Tap(Find<Button>(page, "LoginButton"));

            // The password error only appears after the refused login, so it is awaited first. The
            // other checks then read a settled form.
            Eventually(() => ErrorShown(passwordField) == Text(passwordError), "the password field shows " + passwordError);
            Assert.Equal(Text(emailError) ?? string.Empty, ErrorShown(emailField) ?? string.Empty);
            Assert.Equal(emailValid, Ui(() => ((LoginEntry)emailField).IsValid));
            Assert.Same(page, Host.CurrentPage);
            // The refusal must appear on the form without a login HTTP error being reported to
            // crash tracking.
            Assert.DoesNotContain(Crashes.TrackedErrors, e => (e.Exception as HttpErrorException)?.Uri.AbsolutePath == "/services/account/login");
        }

        [Fact]
        public void LogInOfflineTellsTheUserToGoOnline()
        {
            StartApp();
            var page = WaitForPage("LoginPage");
            // The network is cut only after the login page shows, so startup itself ran online.
            Connectivity.SetNetworkAccess(NetworkAccess.None);

            Type(Find<View>(page, "LoginEntry"), AppFixture.Reader);
            Type(Find<View>(page, "PasswordEntry"), AppFixture.ReaderPassword);
            Tap(Find<Button>(page, "LoginButton"));

            Assert.Equal((StringResources.YouAreOfflineTitle, StringResources.YouNeedToGoOnlineFirstMessage), WaitForAlert());
            CloseAlert();
        }

        [Fact]
        public void TwoFactorLoginTakesTheCodeToTheShelf()
        {
            LogInWithCode(AppFixture.SecureCode);

            Assert.NotEmpty(ShelfBooks(WaitForPage("ShelfPage")));
        }

        [Fact]
        public void WrongTwoFactorCodeShowsTheServersError()
        {
            // Any code other than SecureCode is refused. The expected text is the server's own
            // message, not a resource string.
            var page = LogInWithCode("000000");

            var field = Ui(() => Descendants(page).OfType<LoginEntry>().Single());
            Eventually(() => ErrorShown(field) == "The code is not valid.", "the server's error under the code");
            Assert.Same(page, Host.CurrentPage);
        }

        /// <summary>
        /// A known email goes back to the login page after the email-sent alert. A blank one stays
        /// on the forgot-password page with an Error alert whose text is the literal required-field
        /// message, since no resource name is given.
        /// </summary>
        [Theory]
        [InlineData(AppFixture.Reader, "LoginPage", nameof(StringResources.EmailSentMessage), nameof(StringResources.CheckInboxInstructionsMessage))]
        [InlineData("   ", "ForgotPasswordPage", nameof(StringResources.Error), null)]
        public void ForgotPasswordSendsTheResetAndTellsTheUser(string email, string pageAfter, string title, string text)
        {
            StartApp();
            var login = WaitForPage("LoginPage");
            Type(Find<View>(login, "LoginEntry"), email);
            Tap(Find<Label>(login, "ForgotPasswordLabel"));
            var page = WaitForPage("ForgotPasswordPage");
            var field = Ui(() => Descendants(page).OfType<LoginEntry>().Single());
            // The email typed on the login page carries over trimmed, so "   " arrives empty.
            Assert.Equal(email.Trim(), Ui(() => field.Text));
            Type(field, email);
            Tap(Ui(() => Descendants(page).OfType<Button>().Single()));

            Assert.Equal((Text(title), Text(text) ?? "This field is required."), WaitForAlert());
            CloseAlert();
            Assert.Equal(pageAfter, Host.CurrentPage.GetType().Name);
        }

        [Fact]
        public void ShelfShowsStoredBooksAtOnceAndPullToRefreshReloadsThem()
        {
            StartApp();
            ShelfBooks(LogIn());
            // Changes the stored title directly in the database, so a shown "Stale" can only come
            // from storage and not from the server.
            using (var realm = new RealmService<BookRealmModel>())
            {
                realm.UpdateFields(realm.Find(BookRealmModel.CreateCompositePK(AppFixture.Reader, 7001)), b => b.Title = "Stale");
            }
            Connectivity.SetNetworkAccess(NetworkAccess.None);

            // Restarting without a fresh install keeps the preferences and stored books. Offline,
            // the tablet shelf can only show what was stored.
            StartApp(freshInstall: false, tablet: true);

            var shelf = WaitForPage("TabletShelfPage");
            Assert.Contains("Stale", ShelfBooks(shelf).Select(b => b.Title));
            Connectivity.SetNetworkAccess(NetworkAccess.Internet);
            var refresh = Ui(() => Descendants(shelf).OfType<RefreshView>().Single());
            // Setting IsRefreshing starts a refresh as a pull would. The test then waits for book
            // 7001 to take the title of data.json's first entry, and for the indicator to clear.
            Ui(() => refresh.IsRefreshing = true);
            Eventually(() => ShelfBooks(shelf).Single(b => b.Id == 7001).Title == (string)ServerBooks[0]["title"], "the refresh brings the server's title");
            Eventually(() => !Ui(() => refresh.IsRefreshing), "the refresh ends");
        }
    }
}
