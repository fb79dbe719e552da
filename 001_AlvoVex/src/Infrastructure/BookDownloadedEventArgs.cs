/*
 * Carries the outcome of one book download: the platform-owned book id, the resulting BookState, a
 * DownloadError and a free-text Verbose string, all set by the constructor.
 */
using AlvoVex.Models.RealmModels;

namespace AlvoVex.Infrastructure
{
    public class BookDownloadedEventArgs
    {
        public long PlatformOwnedBookId { get; set; }
        public BookState BookState { get; set; }

        public DownloadError DownloadError { get; set; }

        public string Verbose { get; set; }

        public BookDownloadedEventArgs(long platformOwnedBookId, BookState bookState, DownloadError downloadError, string verbose)
        {
            PlatformOwnedBookId = platformOwnedBookId;
            BookState = bookState;
            DownloadError = downloadError;
            Verbose = verbose;
        }
    }
}
