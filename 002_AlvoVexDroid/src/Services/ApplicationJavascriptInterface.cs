/*
 * Exposes C# methods to the reader page's JavaScript through the WebView bridge, so the page can
 * record request bodies, open external links, forward analytics events and report trace messages.
 * Recorded bodies wait in a map keyed by method and URL until ReaderWebViewClient reads them back
 * through GetPayload when it intercepts the matching request. The page therefore has to record a
 * body before it sends the request. The WebView is held through a weak reference, so this bridge
 * does not keep it alive.
 */
using Android.Webkit;
using Java.Interop;
using Microsoft.AppCenter.Crashes;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;
using WebView = Android.Webkit.WebView;

namespace AlvoVex.Droid.Services
{
    public class ApplicationJavascriptInterface : Java.Lang.Object
	{
		WeakReference<WebView> _control;
		public ApplicationJavascriptInterface(WebView control)
        {
			_control = new WeakReference<WebView>(control);
		}

		/// <summary>
		/// Set by the owner; while it is null, logged events are dropped without error.
		/// </summary>
		public ICommand LogEventCommand { get; internal set; }
        private Dictionary<string, string> _payloadMap = new Dictionary<string, string>();

		[JavascriptInterface]
        [Export("recordPayload")]
        public void RecordPayload(string method, string url, string payload)
        {
            // The key is method, a dash and url, so POST with /notes?id=3 gives
            // "POST-/notes?id=3". A later record for the same pair overwrites the earlier one, and
            // entries are never removed from the map.
            _payloadMap[$"{method}-{url}"] = payload;
        }

        [JavascriptInterface]
        [Export("openInExternalBrowser")]
        public void OpenInExternalBrowser(string url)
        {
            var uri = Android.Net.Uri.Parse(url);
            if (string.IsNullOrWhiteSpace(uri.Scheme))
            {
                uri = Android.Net.Uri.Parse($"https://{url}");
            }

            var intent = new Android.Content.Intent(Android.Content.Intent.ActionView, uri);
            intent.AddCategory(Android.Content.Intent.CategoryBrowsable);
            // Clearing the component and selector leaves only the view action and the browsable
            // category, so the system chooses which app handles the link.
            intent.SetComponent(null);
            intent.SetSelector(null);
            try
            {
                var activity = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;
                if (activity != null)
                {
                    activity.StartActivity(intent);
                } else 
                {
                    // Starting an activity from the application context rather than from an
                    // activity requires the new-task flag, otherwise Android throws.
                    intent.AddFlags(Android.Content.ActivityFlags.NewTask);
                    Plugin.CurrentActivity.CrossCurrentActivity.Current.AppContext.StartActivity(intent);
                }
            }
            catch (Exception e)
            {
                var errorTrackerService = DependencyService.Resolve<IErrorTrackerService>();
                errorTrackerService.TrackError(e);
            }

        }

		[JavascriptInterface]
        [Export("logEvent")]
        public void LogEvent(string eventName, string href)
        {
            try
			{
				// just need to pass these along
				LogEventCommand?.Execute(new Models.Infrastructure.EventLogModel()
				{
					Event = eventName,
					Href = href
				});
            }
            catch (Exception e)
            {
                var errorTrackerService = DependencyService.Resolve<IErrorTrackerService>();
                errorTrackerService.TrackError(e);
            }

        }

      

		[JavascriptInterface]
        [Export("trace")]
        public void Trace(string message)
		{
            // Blank messages and an empty JSON object carry nothing, so they are not reported.
            if (!string.IsNullOrWhiteSpace(message) && !message.Equals("{}", StringComparison.InvariantCultureIgnoreCase))
            {
                // Bridge calls arrive on a background thread, and WebView.Url has to be read on
                // the UI thread, hence the hop to the main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    string url = null;
                    try
                    {
                        if (_control.TryGetTarget(out WebView output))
                        {
                            url = output?.Url;
                        }
                    }
                    catch (Exception)
                    {
                        // If _control.getTarget causes an exception, we don't want tracking this error to cause issues,
                        // so we ignore the url at this point, and the url will be null
                    }
                    var errorTrackerService = DependencyService.Resolve<IErrorTrackerService>();
                    errorTrackerService.TrackError(new Models.Exceptions.WebViewTrace(message),
                        new Dictionary<CrashProperty, object>
                        {
                            { CrashProperty.Url, url }
                        }, ErrorAttachmentLog.AttachmentWithText(message ?? string.Empty, "message"));
                });
            }
		}

		public string GetPayload(string method, string url) 
		{
			// Returns null when the page recorded nothing for this method and URL.
			if (!_payloadMap.TryGetValue($"{method}-{url}", out var payload))
			{
				return null;
			}
			return payload;
		}
	}
}
