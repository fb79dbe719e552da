/*
 * Named steps recorded by the tracing service. AppStart is pinned to zero and each later member
 * takes the next integer, so inserting a member mid-list shifts every following value.
 */
namespace AlvoVex.Infrastructure
{
    public enum TraceEntry
    {
        AppStart = 0,
        Login,
        SignOut,
        TokenExpired,
        OpenBook,
        RefreshBookList,
        ForgotPassword,
        ReaderBackButonPressed,
        ReaderPageDisappearing,
        Profile,
        MyShelf,
        ClearOfflineContent,
        RemoveBook,
        BookDetails,
        ReadingNow,
        Backgrounded,
        ResumedFromBackground,
        DownloadStarted,
        DownloadPaused,
        NetworkOffline,
        NetworkOnline
    }
}
