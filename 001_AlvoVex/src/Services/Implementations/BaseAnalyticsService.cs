/*
 * Base for analytics services. Concrete subclasses implement the abstract logging and
 * user-identity members, while the shared helpers send events and screen views to App Center
 * Analytics and set the App Center user id. ExtendWithStoredParameters and InitUserProperties read
 * the signed-in user's identifiers from IPreferences, resolved through DependencyService on each
 * call, so a subclass can attach them to events or user properties. GetBookProperties builds the
 * standard product fields for a book-related event.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using AlvoVex.Infrastructure;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Interfaces;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;

namespace AlvoVex.Services.Implementations
{
    public abstract class BaseAnalyticsService : IAnalyticsService
    {
        public abstract void LogEvent(AnalyticsEvent eventId);
        public abstract void LogEvent(AnalyticsEvent eventId, string paramName, string value);
        public abstract void LogEvent(AnalyticsEvent eventId, IDictionary<string, string> parameters);
        public abstract void SetUserId(string userId, string email);
        public abstract void SetUserProperty(string name, string value);
        public abstract void SetCurrentScreen(string screenName, string screenClassOverride);

        /// <summary>
        /// Returns a new dictionary holding the caller's parameters plus the stored user fields,
        /// where a key the caller supplied always wins over the stored value. Entries whose value
        /// is null are then dropped, whether they were stored or came from the caller. Example: the
        /// caller passes {"user_id": "7"}, preferences hold user id "3", platform id -1 and no
        /// domain. The result is just {"user_id": "7"}.
        /// </summary>
        public Dictionary<string, string> ExtendWithStoredParameters(IDictionary<string, string> parameters)
        {
            var preferences = DependencyService.Resolve<IPreferences>();
            // -1 is the default when no platform id is stored. It is mapped to null below, so the
            // field is dropped from the result.
            var userPlatformId = preferences.Get(PreferencesConstants.UserPlatformIdKey, -1L);
            var storedProperties = new Dictionary<string, string>
            {
                { "user_id", preferences.Get(PreferencesConstants.UserIdKey, null) },
                { "user_platform_id", userPlatformId == -1 ? null : userPlatformId.ToString() },
                { "user_email_domain", preferences.Get(PreferencesConstants.UserEmailDomainKey, null) }
            };
            // Copying leaves the caller's dictionary unchanged, and a null argument is treated as
            // an empty one.
            var mutableParameters = parameters != null ? new Dictionary<string,string>(parameters) : new Dictionary<string, string>();
            foreach (var pair in storedProperties)
            {
                if (!mutableParameters.ContainsKey(pair.Key))
                {
                    mutableParameters.Add(pair.Key, pair.Value);
                }
            }
            return new Dictionary<string, string>(mutableParameters.Where(x => x.Value != null));
        }

        /// <summary>
        /// The enum member's name becomes the App Center event name, and the properties are passed
        /// through unchanged.
        /// </summary>
        public void BaseTrackEvent(AnalyticsEvent analyticsEvent, IDictionary<string, string> properties = null)
        {
            Analytics.TrackEvent(analyticsEvent.ToString(), properties);
        }

        /// <summary>
        /// A null book yields only product_type. A book without an ISBN13 entry gets an empty
        /// product_ext_id rather than null.
        /// </summary>
        internal static IDictionary<string, string> GetBookProperties(BookRealmModel book)
        {
            string isbn = null;
            book?.ISBNs?.TryGetValue("ISBN13", out isbn);
            return book == null ?
                new Dictionary<string, string>
                {
                    { "product_type", "book" }
                } :
                new Dictionary<string, string>
                {
                    { "product_id", book.BookId.ToString() },
                    { "product_type", "book" },
                    { "product_ext_id", isbn ?? string.Empty },
                    { "publisher_id", book.OrgId.ToString() },
                };
        }

        public void BaseTrackScreenView(string screenName, string screenClassOverride)
        {
            Analytics.TrackEvent("screen_view", new Dictionary<string, string>() { { "screen_name", screenName }, { "screen_class", screenClassOverride } });
        }

        public void BaseSetUserId(string email)
        {
            AppCenter.SetUserId(email);
        }

        /// <summary>
        /// Falls back to the stored email when none is passed. Unlike ExtendWithStoredParameters,
        /// missing values are sent as they are: an absent platform id goes out as the string "-1"
        /// and absent strings go out as empty.
        /// </summary>
        public void InitUserProperties(string email = null)
        {
            email = email ?? DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.UserEmailKey, string.Empty);
            SetUserId(DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.UserIdKey, string.Empty), email);
            SetUserProperty("user_platform_id", DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.UserPlatformIdKey, -1L).ToString());
            SetUserProperty("user_email_domain", DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.UserEmailDomainKey, string.Empty));
        }
    }
}
