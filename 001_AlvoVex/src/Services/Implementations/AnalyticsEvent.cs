/*
 * Event identifiers passed to IAnalyticsService.LogEvent. The members are written in lower case
 * with underscores and take implicit integer values by position, so reordering them changes those
 * values.
 */
using AlvoVex.Infrastructure;
using AlvoVex.Interfaces;
using AlvoVex.Models.Infrastructure;
using Xamarin.Forms;

namespace AlvoVex.Services.Implementations
{
    public enum AnalyticsEvent
    {
        login_attempt,
        login_2fa_required,
        login_success,
        login_error,
        forgot_password,
        signup,
        logout,
        password_change,
        contact_support,
        twofa_login_attempt,
        twofa_loggin_success,
        twofa_login_error,
        book_read,
        book_details,
        book_download_start,
        offline_content_delete,
        book_download_stop,
        book_download_pause,
    }
}
