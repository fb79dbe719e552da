/*
 * Download and storage states of a book; NotDownloaded is the zero value.
 */
namespace AlvoVex.Models.RealmModels
{
    public enum BookState
    {
        NotDownloaded,
        OnlineOnly,
        Downloading,
        DownloadPaused,
        BackgroundDownloading,
        Downloaded,
        Deleting,
        DownloadSuspended,
        DownloadPending,
    }
}
