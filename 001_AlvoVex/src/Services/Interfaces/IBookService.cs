/*
 * Reaches books through asynchronous service calls and through synchronous reads of stored
 * BookRealmModel records, looked up by platform-owned id or by a composite key string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Models.RealmModels;

namespace AlvoVex.Services.Interfaces
{
    public interface IBookService
    {
        Task<List<BookRealmModel>> GetSubscriptions();
        /// <summary>
        /// Opening online wraps the model in a NetworkResponse and takes a tracePerformance flag,
        /// while the offline variant returns the model directly.
        /// </summary>
        Task<NetworkResponse<MobileViewerModel>> OpenBookOnline(BookRealmModel book, bool tracePerformance);
        Task<MobileViewerModel> OpenBookOffline(BookRealmModel book);
        Task SyncDynamicOfflineResourceStorage();
        List<BookRealmModel> GetBooksFromDatabase();
        BookRealmModel GetBookFromDatabase(long platformOwnedBookId);
        BookRealmModel GetBookFromDatabase(string compositePK);
    }
}
