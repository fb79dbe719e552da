using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Android.App;
using AlvoVex.Controls;
using AlvoVex.Droid;
using AlvoVex.ViewModels;
using Google.Android.Material.BottomSheet;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using AListView = Android.Widget.ListView;
using AWebView = Android.Webkit.WebView;

namespace AlvoVex.Tests
{
    public class HeadTests : AppTest
    {
        private const string Book = "Notes on Rivers";

        [Fact]
        public void ReaderIndexIsServedWithTheAppScriptsInjectedOnce()
        {
            var web = OpenReader();
            var first = Ui(() => web.LoadedResponse);
            AssertScriptsInjectedOnce(Ui(() => web.LoadedPageText));

            Ui(() => web.LoadUrl(web.Url));

            Eventually(() => Ui(() => web.LoadedResponse != first), "the index loads again");
            AssertScriptsInjectedOnce(Ui(() => web.LoadedPageText));
        }

        [Fact]
        public void BackSignalIsAnsweredLocallyAndReturnsToShelf()
        {
            var web = OpenReader();

            var response = web.RequestFromPage("alvovex://back", "GET", null);

            Assert.Equal(200, response.StatusCode);
            Assert.Equal("BackButton", response.ResponseHeaders["X-PROXY-SERVED"]);
            Assert.Equal("application/json", response.MimeType);
            Assert.Equal(string.Empty, new StreamReader(response.Data).ReadToEnd());
            WaitForPage("ShelfPage");
            Assert.Empty(Host.PendingDialogs);
        }

        [Fact]
        public void ClosedReaderAnswersItsPageWith503()
        {
            var web = OpenReader();

            Host.PressBack();
            WaitForPage("ShelfPage");
            var response = web.RequestFromPage(AppFixture.ServerUrl + "/rsspineitem/9002/chapter1.xhtml", "GET", null);

            Assert.Equal(503, response.StatusCode);
            Assert.Equal("WebViewClientDisposed", response.ResponseHeaders["X-PROXY-SERVED"]);
        }

        [Fact]
        public void RecordedPayloadIsSentWithTheMatchingRequest()
        {
            var web = OpenReader();
            var marker = Guid.NewGuid().ToString("N");
            web.CallJavascriptInterface("AlvoVexMobileAppInterface", "recordPayload", "POST", "/api/v2/epubbookmark/", "{\"cfi\":\"" + marker + "\",\"epub\":9002}");

            var response = web.RequestFromPage(AppFixture.ServerUrl + "/api/v2/epubbookmark/", "POST", new Dictionary<string, string> { ["Content-Type"] = "application/json" });

            Assert.Equal(201, response.StatusCode);
            Assert.Equal("FromNetwork", response.ResponseHeaders["X-PROXY-SERVED"]);
            Assert.Contains(marker, new StreamReader(response.Data).ReadToEnd());
        }

        [Fact]
        public void ActionSheetReturnsTheTappedRow()
        {
            StartApp();
            var shelf = LogIn();
            var cell = ShelfCell(shelf);

            Tap(Find<Label>(cell, "ShowBookActionSheet"));
            Eventually(() => Dialog.Showing.OfType<BottomSheetDialog>().Any(), "the action sheet shows");
            var sheet = Dialog.Showing.OfType<BottomSheetDialog>().Single();
            var rows = Ui(() => (AListView)sheet.FindViewById(Resource.Id.actionSheetList));
            Ui(() => rows.PerformItemClick(1));

            WaitForPage("BookDetailsPage");
            Assert.Empty(Dialog.Showing.OfType<BottomSheetDialog>());
        }

        private static void AssertScriptsInjectedOnce(string page)
        {
            Assert.Contains($"<title>{Book}</title>", page);
            Assert.Single(Regex.Matches(page, "<script id=\"alvovexMobileAppAndroidContext\""));
            Assert.Equal(2, Regex.Matches(page, "<script").Count);
        }

        private static View ShelfCell(Page shelf)
        {
            var list = Find<ListView>(shelf, "Books");
            Eventually(() => Ui(() => ((ShelfViewModel)shelf.BindingContext).BooksSource.Any(b => b.Title == Book)), Book + " on the shelf");
            return Ui(() => ((ITemplatedItemsView<Cell>)list).TemplatedItems.OfType<ViewCell>().First(c => ((BookItemViewModel)c.BindingContext).Title == Book).View);
        }

        private static AWebView OpenReader()
        {
            StartApp();
            var shelf = LogIn();
            var list = Find<ListView>(shelf, "Books");
            var cell = ShelfCell(shelf);
            var position = Ui(() => ((ITemplatedItemsView<Cell>)list).TemplatedItems.GetGlobalIndexOfItem(cell.BindingContext));
            Ui(() => ((ListViewRenderer)Platform.GetRenderer(list)).Control.PerformItemClick(position));
            var reader = WaitForPage("BookReaderPage");
            var element = Ui(() => Descendants(reader).OfType<ReaderWebView>().First());
            var web = Ui(() => ((WebViewRenderer)Platform.GetRenderer(element)).Control);
            Eventually(() => Ui(() => web.LoadedResponse != null), "the reader page loads");
            return web;
        }
    }
}
