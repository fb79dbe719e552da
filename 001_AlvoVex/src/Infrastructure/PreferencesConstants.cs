/*
 * Key names for values kept in the app preferences store, shared by the helpers and services that
 * read and write them. The string values are what is persisted, so changing one leaves data stored
 * under the old key unreachable.
 */
namespace AlvoVex.Infrastructure
{
    public static class PreferencesConstants
    {
        /// <summary>
        /// Builds a per-account key by appending the email as-is, so each user gets a separate
        /// flag.
        /// </summary>
        public static string IsBannerShownKey(string userEmail) => "is_banner_shown_for_" + userEmail;

        public static readonly string DeviceUuidKey = "device_uuid";
        public static readonly string TraceKey = "trace";
        public static readonly string UserEmailKey = "email";
        public static readonly string UserNameKey = "user_name";
        /// <summary>
        /// A non-empty value here is what DownloadManager treats as being logged in; this key and
        /// the two token keys below are removed on logout.
        /// </summary>
        public static readonly string CSRFTokenKey = "csrftoken";
        public static readonly string JWTTokenKey = "jwt_token";
        public static readonly string RefreshTokenKey = "refresh_token";
        public static readonly string AutologinKey = "autologin";
        public static readonly string SelectedMainTabKey = "selected_main_tab";
        public static readonly string LastReadingBookIdKey = "last_reading_book_id";
        public static readonly string UserIdKey = "user_id";
        public static readonly string UserPlatformIdKey = "user_platform_id";
        public static readonly string UserEmailDomainKey = "user_email_domain";
        public static readonly string ApplicationDismissedUpdateVersionCodeKey = "application_dismissed_update_version_code";

        //Review screen
        public static readonly string AppStartCountKey = "app_start_count";
        public static readonly string HasClosedReaderOnceKey = "has_closed_reader_once";
        /// <summary>
        /// Holds a JSON array of up to three review prompt dates, oldest first.
        /// </summary>
        public static readonly string ReviewDatesJSONStringKey = "review_dates_json_string";
        
        //Culture
        public static readonly string CultureName = "culture_name";

    }
}
