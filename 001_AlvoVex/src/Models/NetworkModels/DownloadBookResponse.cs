/*
 * Reports whether a book download finished, with an optional network error; the constructor fixes
 * both, while Verbose stays settable.
 */
namespace AlvoVex.Models.NetworkModels
{
    public class DownloadBookResponse
    {
        public bool IsDownloaded { get; private set; }
        public NetworkErrorModel Error { get; private set; }
        public string Verbose { get; set; }

        public DownloadBookResponse(bool isDownloaded, NetworkErrorModel error = null)
        {
            IsDownloaded = isDownloaded;
            Error = error;
        }

        /// <summary>
        /// True whenever an error was passed in, even if isDownloaded was also true.
        /// </summary>
        public bool IsErrorOccured()
        {
            return Error != null;
        }
    }
}
