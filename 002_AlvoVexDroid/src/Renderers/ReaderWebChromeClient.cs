/*
 * Handles the reader WebView's requests to open a new window, such as a link that targets a new
 * tab. The URL under the touch point goes to the JavaScript bridge to be opened outside the app.
 * When no URL is found, an error carrying the book and epub ids is tracked instead, and no new
 * window is created in either case.
 */
using Android.Webkit;
using Microsoft.AppCenter.Crashes;
using AlvoVex.Droid.Services;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Exceptions;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace AlvoVex.Droid.Renderers
{
	public class ReaderWebChromeClient : WebChromeClient
    {
		public ApplicationJavascriptInterface ApplicationJavascriptInterface { get; set; }
		public long PlatformOwnedBookId { get; set; }
        public long EpubId { get; set; }

        public override bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Android.OS.Message resultMsg)
        {
            // The hit test result's Extra holds the link URL for link hits and can be null, for
            // example when the touch did not land on a link; that case is the one tracked below.
            var hit = view.GetHitTestResult();
            var hitUrl = hit.Extra;
            if (hitUrl != null)
			{
                ApplicationJavascriptInterface.OpenInExternalBrowser(hitUrl);
            } else
            {
                var exception = new ExternalLinkException(PlatformOwnedBookId, EpubId);
                var errorTrackerService = AppContainer.Resolve<IErrorTrackerService>();
                errorTrackerService?.TrackError(exception, new Dictionary<CrashProperty, object>
                {
                    { CrashProperty.BookId, PlatformOwnedBookId },
                    { CrashProperty.EpubId, EpubId },
                });
            }

            // Returning false tells the WebView that no window was created, so resultMsg is never
            // sent and the page stays where it is.
            return false;
        }

        /// <summary>
        /// Carries only the two ids, and Message is built from them, so the tracked report names
        /// the failing book even without the extra properties.
        /// </summary>
        public class ExternalLinkException : Exception
        {
            private long _platformOwnedBookId;
            private long _epubId;

            public ExternalLinkException(long platformOwnedBookId, long epubId)
            {
                _platformOwnedBookId = platformOwnedBookId;
                _epubId = epubId;
            }

            // Override the Message property to display a custom message
            public override string Message => $"Cannot open external link, platformOwnedBookId: {_platformOwnedBookId}, epubId: {_epubId}";
        }
    }
}
