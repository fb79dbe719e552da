/*
 * Queues a book for download and returns a Progress<double>. It can also restore the downloading
 * state, stop one download or all of them, and raise BookDownloaded. StopAllDownloads passes
 * isSuspending as false unless told otherwise.
 */
using System;
using AlvoVex.Infrastructure;
using AlvoVex.Models.RealmModels;

namespace AlvoVex.Services.Interfaces
{
    public interface IDownloadManager
    {
        Progress<double> EnqueBookAndStartDownload(BookRealmModel bookDto, int savedItemsCount);
        void RestoreDownloadingState();
        void StopDownload(long platformOwnedBookId, bool isSuspending);
        void StopAllDownloads(bool isSuspending = false);

        event EventHandler<BookDownloadedEventArgs> BookDownloaded;
    }
}
