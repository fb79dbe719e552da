/*
 * Checks how the reader's index page and its later requests are served. The index carries exactly
 * one injected context script, also after a reload. After the reader is closed, the page's
 * requests are answered 503 and tagged WebViewClientDisposed.
 */
using System.Text.RegularExpressions;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace AlvoVex.Tests
{
    public class HeadTests : AppTest
    {
        [Fact]
        public void ReaderIndexIsServedWithTheAppScriptsInjectedOnce()
        {
            var web = StartAndOpenReader();
            var first = Ui(() => web.LoadedResponse);
            AssertScriptsInjectedOnce(Ui(() => web.LoadedPageText));

            Ui(() => web.LoadUrl(web.Url));

            // LoadedResponse is a new object on each load, so comparing it with the first one
            // shows the reload finished.
            Eventually(() => Ui(() => web.LoadedResponse != first), "the index loads again");
            AssertScriptsInjectedOnce(Ui(() => web.LoadedPageText));
        }

        [Fact]
        public void ClosedReaderAnswersItsPageWith503()
        {
            var web = StartAndOpenReader();

            Host.PressBack();
            WaitForPage("ShelfPage");
            var response = web.RequestFromPage(AppFixture.ServerUrl + "/rsspineitem/9002/chapter1.xhtml", "GET", null);

            Assert.Equal(503, response.StatusCode);
            Assert.Equal("WebViewClientDisposed", response.ResponseHeaders["X-PROXY-SERVED"]);
        }

        private static void AssertScriptsInjectedOnce(string page)
        {
            Assert.Contains($"<title>{AppFixture.Rivers}</title>", page);
            Assert.Single(Regex.Matches(page, "<script id=\"alvovexMobileAppAndroidContext\""));
            // The context script plus exactly one other script tag: two in total.
            Assert.Equal(2, Regex.Matches(page, "<script").Count);
        }
    }
}
