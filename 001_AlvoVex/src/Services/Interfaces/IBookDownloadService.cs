/*
 * Downloads a book described by a DownloadElement and deletes a book's offline content. Deletion
 * runs asynchronously by bookId or synchronously by platformOwnedBookId, and each form returns a
 * bool.
 */
using System.Threading.Tasks;
using AlvoVex.Infrastructure;
using AlvoVex.Models.NetworkModels;

namespace AlvoVex.Services.Interfaces
{
    public interface IBookDownloadService
    {
        Task<DownloadBookResponse> DownloadBook(DownloadElement downloadElement);
        Task<bool> DeleteOfflineContentFromBook(long bookId);
        bool DeleteLocalOfflineContent(long platformOwnedBookId);
    }
}
