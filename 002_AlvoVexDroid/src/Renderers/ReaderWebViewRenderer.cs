/*
 * Configures the Android WebView behind a ReaderWebView. A ReaderWebViewClient and a
 * ReaderWebChromeClient are built from the element's book, epub and session values, and both share
 * one ApplicationJavascriptInterface, which is also exposed to page script. Back-to-shelf and log
 * events raised by the web view client are forwarded to the element's commands. Setting
 * ShouldStartLoad to true loads ReaderIndexUrl.
 */
using System.ComponentModel;
using Android.Content;
using Android.Webkit;
using AlvoVex.Controls;
using AlvoVex.Droid.Renderers;
using AlvoVex.Droid.Services;
using AlvoVex.Models.Infrastructure;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(ReaderWebView), typeof(ReaderWebViewRenderer))]
namespace AlvoVex.Droid.Renderers
{
    public class ReaderWebViewRenderer : WebViewRenderer
    {
        private ReaderWebViewClient _webViewClient;
        private ReaderWebChromeClient _webChromeClient;

        private const string AlvoVexMobileAppInterfaceName = "AlvoVexMobileAppInterface";

        public ReaderWebViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);

            // Page script and the injected interface need JavaScript and DOM storage.
            // Multiple-window support lets the page's requests for new windows reach the chrome
            // client.
            Control.Settings.JavaScriptEnabled = true;
            Control.Settings.DomStorageEnabled = true;
            Control.Settings.SetSupportMultipleWindows(true);
            if (e.NewElement != null)
            {
                var readerWebView = (ReaderWebView)e.NewElement;

                // LogEventCommand is copied from the element once, here, so a command assigned to
                // the element later does not reach this interface.
                var applicationJavascriptInterface = new ApplicationJavascriptInterface(Control) { LogEventCommand = readerWebView.LogEventCommand };
                _webViewClient = new ReaderWebViewClient(this, readerWebView.BookId, readerWebView.EpubId, readerWebView.SessionId)
                {
                    IndexHTMLBody = readerWebView.IndexHTMLBody,
                    ReaderIndexUrl = readerWebView.ReaderIndexUrl,
                    ApplicationJavascriptInterface = applicationJavascriptInterface
                };
                
                _webViewClient.BackToShelfRequested += OnBackToShelfRequested;
                _webViewClient.LogEvent += OnLogEvent;
                Control.SetWebViewClient(_webViewClient);

                _webChromeClient = new ReaderWebChromeClient
                {
                    ApplicationJavascriptInterface = applicationJavascriptInterface,
                    EpubId = readerWebView.EpubId,
                    PlatformOwnedBookId = readerWebView.BookId
                };
                
                Control.SetWebChromeClient(_webChromeClient);
                // Page script sees the interface object under this name.
                Control.AddJavascriptInterface(applicationJavascriptInterface, AlvoVexMobileAppInterfaceName);
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            
            var readerWebView = Element as ReaderWebView;
            // A load happens only when ShouldStartLoad changes and ends up true; setting it to
            // false does nothing.
            if (e.PropertyName == nameof(ReaderWebView.ShouldStartLoad) && readerWebView.ShouldStartLoad)
            {
                Control.LoadUrl(readerWebView.ReaderIndexUrl);
            }
        }

        private void OnBackToShelfRequested(object sender, BackToShelfEventArgs eventArgs)
        {
            if (Element != null)
            {
                var webView = Element as ReaderWebView;
                if (webView != null)
                {
                    // The handler unsubscribes itself first, so a second request from the same
                    // client runs neither command.
                    _webViewClient.BackToShelfRequested -= OnBackToShelfRequested;
                    // "Back to Shelf" just returns to the shelf; any other reason logs the user out.
                    if (eventArgs.Reason == BackToShelfEventArgs.ReasonType.BackToShelfTapped)
                    {
                        webView.BackButtonCommand?.Execute(eventArgs);
                    }
                    else
                    {
                        webView.LogoutCommand?.Execute(eventArgs);
                    }
                }
            }
        }

        private void OnLogEvent(object sender, EventLogModel e)
        {
            // Log events that arrive after the element is gone, or when it is not a ReaderWebView,
            // are dropped.
            var webView = Element as ReaderWebView;
            if (webView != null)
            {
                webView.LogEventCommand?.Execute(e);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // The handlers are detached before the clients are disposed. Removing
                // BackToShelfRequested after it has already unsubscribed itself is a no-op.
                _webViewClient.BackToShelfRequested -= OnBackToShelfRequested;
                _webViewClient.LogEvent -= OnLogEvent;
                _webViewClient.Dispose();
                _webChromeClient.Dispose();
            }
        }
    }
}
