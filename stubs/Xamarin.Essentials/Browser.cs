// Stand-in for Xamarin.Essentials Browser and Launcher: the URL is handed to the host, which logs it and keeps it.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum BrowserLaunchMode
    {
        SystemPreferred,
        External
    }

    /// <summary>
    /// Opening writes "Browser: url" to the log and adds the URL to OpenedUrls, which the host and
    /// tests read to see what a person would see.
    /// </summary>
    public static class Browser
    {
        private static readonly List<string> _openedUrls = new List<string>();

        /// <summary>
        /// The URLs opened so far, oldest first.
        /// </summary>
        public static IReadOnlyList<string> OpenedUrls
        {
            get
            {
                lock (_openedUrls)
                {
                    return _openedUrls.ToArray();
                }
            }
        }

        public static Task OpenAsync(Uri uri) => OpenAsync(uri, BrowserLaunchMode.SystemPreferred);

        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode) => OpenAsync(new Uri(uri), launchMode);

        public static Task OpenAsync(Uri uri, BrowserLaunchMode launchMode)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }
            lock (_openedUrls)
            {
                _openedUrls.Add(uri.OriginalString);
            }
            Console.WriteLine("Browser: " + uri.OriginalString);
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        /// <summary>
        /// A web address opens in the browser, so it goes the same way as Browser.OpenAsync.
        /// </summary>
        public static Task OpenAsync(string uri) => Browser.OpenAsync(new Uri(uri), BrowserLaunchMode.External);
    }
}
