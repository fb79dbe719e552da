/*
 * Sorts BookState values into fixed groups and answers each "is it in this group" question with an
 * extension method that checks one array. A state can be in several groups: DownloadPaused counts
 * as paused, loader-acceptable, resumable and deletable.
 */
using AlvoVex.Models.RealmModels;
using System.Linq;

namespace AlvoVex.Extensions
{
    public static class BookStateExtension
    {
        public static BookState[] PausedStates = { BookState.DownloadPaused, BookState.DownloadSuspended };
        /// <summary>
        /// Downloading is in this group only, so a running download passes IsLoaderAcceptable but
        /// fails IsPossibleToDownload and IsPossibleToDelete.
        /// </summary>
        public static BookState[] LoaderAcceptableStates = { BookState.Downloading, BookState.DownloadPaused, BookState.DownloadSuspended };
        public static BookState[] PossibleToContinueDownloadingStates = { BookState.NotDownloaded, BookState.DownloadPaused, BookState.DownloadSuspended, BookState.DownloadPending };
        public static BookState[] NotPossibleToDownloadStates = { BookState.Downloaded, BookState.OnlineOnly };
        public static BookState[] PossibleToDeleteStates = { BookState.Downloaded, BookState.DownloadPaused, BookState.DownloadSuspended };

        public static bool IsPaused(this BookState state) => PausedStates.Contains(state);
        public static bool IsLoaderAcceptable(this BookState state) => LoaderAcceptableStates.Contains(state);
        /// <summary>
        /// Checks the continue-downloading array, which has NotDownloaded and DownloadPending as
        /// well as the two paused states.
        /// </summary>
        public static bool IsPossibleToDownload(this BookState state) => PossibleToContinueDownloadingStates.Contains(state);
        /// <summary>
        /// True only for Downloaded and OnlineOnly.
        /// </summary>
        public static bool IsReadonly(this BookState state) => NotPossibleToDownloadStates.Contains(state);
        public static bool IsPossibleToDelete(this BookState state) => PossibleToDeleteStates.Contains(state);
    }
}
