/*
 * Gathers what opening a book in the mobile reader needs: ids, redirect URL, page body, CSRF token
 * and session id, plus an optional offline-session flag, the stored book record and a performance
 * trace.
 */
using AlvoVex.Helpers;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Interfaces;

namespace AlvoVex.Models.NetworkModels
{
    public class MobileViewerModel
    {
        public long PlatformOwnedBookId { get; set; }
        public long EpubId { get; set; }
        public string RedirectUrl { get; set; }
        public string IndexHTMLBody { get; set; }
        public string CSRFToken { get; set; }
        public string SessionId { get; set; }
        public bool? IsValidOfflineSession { get; set; }
        public BookRealmModel BookModel { get; internal set; }

        /// <summary>
        /// True if any of these four strings is null or empty; the ids, offline flag and book
        /// record are not checked.
        /// </summary>
        public bool IsEmpty { get => string.IsNullOrEmpty(RedirectUrl) || string.IsNullOrEmpty(CSRFToken) || string.IsNullOrEmpty(SessionId) || string.IsNullOrEmpty(IndexHTMLBody); }

        public IPerformanceTrace Performance { get; set; }
    }
}
