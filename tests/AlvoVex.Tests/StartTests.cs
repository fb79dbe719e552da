/*
 * Checks that a fresh install opens the login page and that a later, non-fresh start of a
 * logged-in user reaches the shelf without showing login again.
 */
using AlvoVex.Infrastructure;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace AlvoVex.Tests
{
    public class StartTests : AppTest
    {
        [Fact]
        public void FirstStartShowsLoginThenStayingLoggedInShowsShelf()
        {
            Assert.Equal("LoginPage", StartApp().GetType().Name);
            LogIn();

            StartApp(freshInstall: false);

            WaitForPage("ShelfPage");
            Assert.DoesNotContain("LoginPage", Host.ShownPages);
        }
    }
}
