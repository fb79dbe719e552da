/*
 * Downloads books one at a time through a shared list that acts as a queue, served by a single
 * background worker. EnqueBookAndStartDownload adds a book unless one with the same
 * PlatformOwnedBookId is already queued, and starts the worker if none is running. The worker
 * takes the head of the list, downloads it only while a CSRF token is stored, maps the outcome to
 * a BookState and raises BookDownloaded, then removes the element. The worker ends itself once the
 * list is empty. A lock on the list guards both the list and the worker reference, and the stop
 * methods only flag queued elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;

namespace AlvoVex.Infrastructure
{
    public class DownloadManager : IDownloadManager
    {
        #region Fields
        private IBookDownloadService _bookDownloadService;
        private IErrorTrackerService _errorTrackerService;
        private IOfflineService _offlineService;
        /// <summary>
        /// Index 0 is the book being processed. It stays in the list until it finishes, so
        /// duplicate enqueues and StopDownload still find it while it downloads.
        /// </summary>
        private List<DownloadElement> _booksToDownload = new List<DownloadElement>();
        /// <summary>
        /// Non-null while a worker is running; it is set and cleared only under the list lock.
        /// </summary>
        private Task _downloadWorker;
        #endregion

        #region ctor
        public DownloadManager(IBookDownloadService bookDownloadService, IErrorTrackerService errorTrackerService, IOfflineService offlineService)
        {
            _bookDownloadService = bookDownloadService ?? throw new ArgumentNullException(nameof(bookDownloadService));
            _errorTrackerService = errorTrackerService ?? throw new ArgumentNullException(nameof(errorTrackerService));
            _offlineService = offlineService ?? throw new ArgumentNullException(nameof(offlineService));
        }
        #endregion

        public event EventHandler<BookDownloadedEventArgs> BookDownloaded;

        /// <summary>
        /// Enqueuing a book that is already queued returns the existing element's progress; the new
        /// savedItemsCount is ignored and the status is left unchanged.
        /// </summary>
        public Progress<double> EnqueBookAndStartDownload(BookRealmModel bookDto, int savedItemsCount)
        {
            DownloadElement downloadElement;

            lock (_booksToDownload)
            {
                downloadElement = _booksToDownload.FirstOrDefault(b => b.BookModel.PlatformOwnedBookId == bookDto.PlatformOwnedBookId);
                if (downloadElement == null)
                {
                    downloadElement = new DownloadElement(bookDto, savedItemsCount);
                    downloadElement.UpdateBookStatus(BookState.DownloadPending);
                    _booksToDownload.Add(downloadElement);
                }

                if (_downloadWorker == null)
                {
                    _downloadWorker = Task.Run(DownloadWorker);
                }
            }

            return downloadElement.Progress;
        }

        /// <summary>
        /// Books stored as Downloading are switched to DownloadSuspended in the database, so no
        /// record keeps claiming an active download.
        /// </summary>
        public void RestoreDownloadingState()
        {
            using var realmService = new RealmService<BookRealmModel>();
            realmService.UpdateFields(null, _ =>
            {
                var realmResult = realmService.GetAll(book => book.BookStateId == (int) BookState.Downloading);

                foreach (var book in realmResult)
                {
                    book.BookState = BookState.DownloadSuspended;
                }
            });
        }

        private async Task DownloadWorker()
        {
            while (true)
            {
                DownloadElement downloadElement;
               
                lock (_booksToDownload)
                {
                    // Clearing the worker and leaving the loop happen inside the same lock that
                    // enqueuing takes. A concurrent enqueue therefore either lands in the list
                    // before this check and gets processed, or sees a null worker and starts a new
                    // one, so no book is left waiting without a worker.
                    if (_booksToDownload.Count > 0)
                    {
                        downloadElement = _booksToDownload[0];
                    }
                    else
                    {
                        _downloadWorker = null;
                        break;
                    }
                }

                try
                {
                    var idToDownload = downloadElement.BookModel.PlatformOwnedBookId;
                    // A non-empty stored CSRF token is taken as the logged-in signal.
                    var isLogged = !string.IsNullOrEmpty(Xamarin.Forms.DependencyService.Resolve<Xamarin.Essentials.Interfaces.IPreferences>().Get(PreferencesConstants.CSRFTokenKey, string.Empty));

                    Console.WriteLine($"IS LOGGED IN: {isLogged}");

                    if (isLogged)
                    {
                        downloadElement.UpdateBookStatus(BookState.Downloading);

                        var response = await _bookDownloadService.DownloadBook(downloadElement);
                        
                        // Any result other than a completed download deletes the book's offline
                        // data, whether it was stopped or failed.
                        if (!response.IsDownloaded)
                        {
                            _offlineService.Delete(idToDownload);
                        }

                        if (response.IsErrorOccured() == true)
                        {
                            downloadElement.UpdateBookStatus(BookState.NotDownloaded);
                        }
                        else if(response.IsDownloaded == true)
                        {
                            downloadElement.UpdateBookStatus(BookState.Downloaded);
                        }
                        else
                        {
                            // No error and not downloaded means the download was stopped; the flag
                            // set by RequestStopDownload decides between suspended and paused.
                            downloadElement.UpdateBookStatus(downloadElement.IsSuspending ? BookState.DownloadSuspended : BookState.DownloadPaused);
                        }

                        OnBookLoaded(downloadElement, response);
                        
                        // The finally block still runs on continue, so the element is removed
                        // before the next iteration.
                        continue;
                    }

                    // When logged out, the book is paused without downloading, no event is raised,
                    // and it is removed from the queue.
                    downloadElement.UpdateBookStatus(BookState.DownloadPaused);
                }
                catch (Exception exception)
                {
                    // A thrown exception is reported with a null response, which OnBookLoaded
                    // turns into CommonError.
                    _errorTrackerService.TrackError(exception);
                    downloadElement.UpdateBookStatus(BookState.NotDownloaded);
                    OnBookLoaded(downloadElement, null);
                }
                finally
                {
                    lock (_booksToDownload)
                    {
                        _booksToDownload.Remove(downloadElement);
                    }
                }
            }
        }

        public void StopDownload(long platformOwnedBookId, bool isSuspending)
        {
            lock (_booksToDownload)
            {
                var downloadElement = _booksToDownload.FirstOrDefault(downloadElement => downloadElement.BookModel.PlatformOwnedBookId == platformOwnedBookId);
                if (downloadElement == null)
                {
                    return;
                }

                downloadElement.RequestStopDownload(isSuspending);
            }
        }

        public void StopAllDownloads(bool isSuspending = false)
        {
            lock (_booksToDownload)
            {
                foreach (var downloadElement in _booksToDownload)
                {
                    downloadElement.RequestStopDownload(isSuspending);
                }
            }
        }

        private void OnBookLoaded(DownloadElement downloadElement, DownloadBookResponse downloadBookResponse)
        {
            // The event carries the book model's current state along with the derived error.
            var error = downloadBookResponse == null ? DownloadError.CommonError : CreateErrorFromResponse(downloadBookResponse.Error);

            BookDownloaded?.Invoke(this, new BookDownloadedEventArgs(downloadElement.BookModel.PlatformOwnedBookId, downloadElement.BookModel.BookState, error, downloadBookResponse != null ? downloadBookResponse.Verbose : default));
        }

        /// <summary>
        /// The checks run in order and the last match wins. A null error gives NoError, a 401 or
        /// 403 gives Unauthorized, and a body containing "too_many" in any case gives
        /// OfflineSessionExist, even with a 403. Any other non-null error stays CommonError.
        /// </summary>
        private DownloadError CreateErrorFromResponse(NetworkErrorModel error)
        {
            DownloadError downloadError = DownloadError.CommonError;
            
            if(error == null)
            {
                downloadError = DownloadError.NoError;
            }
            if (error?.Code == 401 || error?.Code == 403)
            {
                downloadError = DownloadError.Unauthorized;
            }
            if(error != null && error.ResponseBodyString?.ToLower()?.Contains("too_many") == true)
            {
                downloadError = DownloadError.OfflineSessionExist;
            }

            return downloadError;
        }
    }
}
