/*
 * Holds the state of one book download: its Realm book model, a progress reporter, a saved-items
 * count and a cancellation token taken from its own CancellationTokenSource. RequestStopDownload
 * records whether the stop is a suspension and then cancels that token. UpdateBookStatus writes a
 * new BookState to the in-memory model and then to the stored Realm record, found by the composite
 * key of user email and platform-owned book id.
 */
using System.Threading;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Implementations;

namespace AlvoVex.Infrastructure
{
    public class DownloadElement
    {
        private CancellationTokenSource _cancellationTokenSource;

        public System.Progress<double> Progress { get; set; }
        public int SavedItemsCount { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public BookRealmModel BookModel { get; set; }
        public bool IsSuspending { get; private set; }

        public DownloadElement(BookRealmModel bookDto, int savedItemsCount)
        {
            SavedItemsCount = savedItemsCount;
            BookModel = bookDto;

            Progress = new System.Progress<double>();
            _cancellationTokenSource = new CancellationTokenSource();
            // The token comes from the private source, so RequestStopDownload cancels it; a token
            // assigned later through the setter is not tied to that source.
            CancellationToken = _cancellationTokenSource.Token;
        }

        public void RequestStopDownload(bool isSuspending)
        {
            // IsSuspending is set before cancellation is signalled, so a handler reacting at once
            // reads the new value.
            IsSuspending = isSuspending;
            _cancellationTokenSource.Cancel();
        }

        public void UpdateBookStatus(BookState bookState)
        {
            // The in-memory model takes the new state first and keeps it even when no stored
            // record is found below.
            BookModel.BookState = bookState;

            // The RealmService is disposed when the using block ends, after the update.
            using (var realmService = new RealmService<BookRealmModel>())
            {
                var bookToModify = realmService.Find(BookRealmModel.CreateCompositePK(BookModel.UserEmail, BookModel.PlatformOwnedBookId));

                if (bookToModify != null)
                {
                    realmService.UpdateFields(bookToModify, b =>
                    {
                        b.BookState = bookState;
                    });
                }
            }
        }
    }
}
