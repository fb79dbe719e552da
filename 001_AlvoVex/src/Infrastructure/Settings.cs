/*
 * Holds the app's fixed URLs and builds the start URL the reader is opened with. The two base
 * addresses come from environment variables when they are set, and their scheme, host and port are
 * split out at type initialisation. A reader URL gets back-navigation parameters and is prefixed
 * with the stub address on iOS or the platform address elsewhere. Offline opens also fill in a
 * missing reader URL and add the offline session id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AppCenter.Crashes;
using AlvoVex.Helpers;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;
using Xamarin.Essentials.Interfaces;
using DevicePlatformEssentials = Xamarin.Essentials.DevicePlatform;

namespace AlvoVex.Infrastructure
{
    public class Settings
    {
        public const string CUSTOM_URL_SCHEME = "alvovex";
        public const string DEFAULT_URL_SCHEME = "https";
        public const string STUB_URL = "www.stub.com";
        public const string ROOT_URL = "/r/";

        #region Back Action Constants
        private const string BACK_URL = "back";
        #endregion

        #region Platform Address
        /// <summary>
        /// Static readonly fields are initialised in textual order, so these address fields must
        /// stay above the Uri-derived fields below. Otherwise those fields would parse a null
        /// string during type initialisation.
        /// </summary>
        public static readonly string PlatformBaseAddress = AddressFromEnvironment("ALVOVEX_PLATFORM_URL", "https://platform.reader.example");
        #endregion

        #region Alvovex Address
        public static readonly string AlvovexBaseAddress = AddressFromEnvironment("ALVOVEX_STORE_URL", "https://store.example");
        #endregion

        public const int MaxDegreeOfParallelismToDownload = 10;

        #region Resources
        /// <summary>
        /// A custom port is kept only when it differs from the scheme's default: an https address
        /// on port 8443 gives 8443, while one without a port gives -1.
        /// </summary>
        public static readonly string PLATFORM_URL_SCHEME = new Uri(PlatformBaseAddress).Scheme;
        public static readonly string PLATFORM_HOST = new Uri(PlatformBaseAddress).Host;
        public static readonly int PLATFORM_CUSTOM_PORT = new Uri(PlatformBaseAddress).IsDefaultPort ? -1 : new Uri(PlatformBaseAddress).Port;

        public static readonly string ALVOVEX_URL_SCHEME = new Uri(AlvovexBaseAddress).Scheme;
        public static readonly string ALVOVEX_HOST = new Uri(AlvovexBaseAddress).Host;
        public static readonly int ALVOVEX_CUSTOM_PORT = new Uri(AlvovexBaseAddress).IsDefaultPort ? -1 : new Uri(AlvovexBaseAddress).Port;

        /// <summary>
        /// Custom-scheme base used as the reader URL prefix on iOS; BackUrl, in the same scheme, is
        /// passed to the reader as its back target.
        /// </summary>
        public const string STUB_BASE_ADDRESS = CUSTOM_URL_SCHEME + "://" + STUB_URL;
        public const string BackUrl = CUSTOM_URL_SCHEME + "://" + BACK_URL;
        public const string ContactSupportUrl = "https://support.store.example/hc/en-us/requests/new";
        #endregion

        #region Methods

        /// <summary>
        /// The address in the environment variable when it is set, without a trailing slash;
        /// otherwise the default.
        /// </summary>
        private static string AddressFromEnvironment(string variable, string defaultAddress)
        {
            var address = Environment.GetEnvironmentVariable(variable);
            // Whitespace-only values count as unset. A trailing slash is trimmed so that appending
            // a reader path that starts with "/" does not produce a double slash.
            return string.IsNullOrWhiteSpace(address) ? defaultAddress : address.Trim().TrimEnd('/');
        }

        #region Reader url
        /// <summary>
        /// Passing -1 means no offline session parameter is added.
        /// </summary>
        public static string GetOnlineReaderStartUrl(string readerUrl)
        {
            return GetReaderStartUrl(readerUrl, -1);
        }

        /// <summary>
        /// On any failure, the error is reported with the book's identifiers, then rethrown wrapped
        /// together with the stored email and the serialized book.
        /// </summary>
        public static string GetOfflineReaderStartUrl(BookRealmModel book)
        {
            try
            {
                var offlineSessionId = book.OfflineSessionId;
                FixEmptyReaderUrlIfNeeded(book);
                return GetReaderStartUrl(book.ReaderUrl, offlineSessionId);
            }
            catch(Exception ex)
            {
                var errorTrackerService = AppContainer.Resolve<IErrorTrackerService>();

                errorTrackerService?.TrackError(ex, new Dictionary<CrashProperty, object>
                {
                    { CrashProperty.BookId, book.BookId.ToString() },
                    { CrashProperty.ReaderUrl, book.ReaderUrl },
                    { CrashProperty.PlatformOwnedBookId, book.PlatformOwnedBookId.ToString() }
                });

                throw new Exception("GetOfflineReaderStartUrl exception for " + AppContainer.Resolve<IPreferences>().Get(PreferencesConstants.UserEmailKey, "") + " " + JsonConvertHelper.SerializeObject(book), ex);
            }
        }

        private static string GetReaderStartUrl(string readerUrl, long offlineSessionId)
        {
            // "/r/book" becomes "/r/book?back_to_label=…", while a URL that already has a query,
            // such as one ending in "?mobileApp", gets the parameters after "&".
            var questionSign = readerUrl.Contains('?') ? "&" : "?";

            var backParam = $"back_to_label=Back%20to%20Shelf&back_to_url={BackUrl}";
            var readerUrlWithParams = $"{readerUrl}{questionSign}{backParam}";

            var deviceInfo = AppContainer.Resolve<IDeviceInfo>();

            string fullUrl = deviceInfo.Platform == DevicePlatformEssentials.iOS ?
                STUB_BASE_ADDRESS + readerUrlWithParams :
                PlatformBaseAddress + readerUrlWithParams;

            // Using "&" here works because the back parameters have already opened the query
            // string. Zero or negative ids add nothing.
            if (offlineSessionId > 0)
            {
                fullUrl += $"&offlineSessionId={offlineSessionId}";
            }

            return fullUrl;
        }

        /// <summary>
        /// Runs only when the reader URL is null and an epub id exists. It builds the URL from
        /// ROOT_URL and the epub id, saves it to the stored record found by user email and platform
        /// id, and sets it on the passed object too. If both values are null, the URL stays null
        /// and building the start URL then fails inside the caller's catch.
        /// </summary>
        private static void FixEmptyReaderUrlIfNeeded(BookRealmModel book)
        {
            if (book.ReaderUrl == null)
            {
                var epubId = book.EpubId;
                if (epubId != null)
                {
                    string readerUrl = $"{ROOT_URL}s/0/doc/{epubId}/?mobileApp";

                    using (var realmService = new RealmService<BookRealmModel>())
                    {
                        var bookInRealm = realmService.Find(BookRealmModel.CreateCompositePK(book.UserEmail, book.PlatformOwnedBookId));

                        realmService.UpdateFields(bookInRealm, b => { b.ReaderUrl = readerUrl; });

                        book.ReaderUrl = readerUrl;
                    }
                }
            }
        }
        #endregion

        #endregion
    }
}
