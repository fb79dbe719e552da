/*
 * Records, deletes and checks downloaded books by id. It reads their content either by Uri as
 * ResponseOfflineContent or by key as a Stream.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using AlvoVex.Services.Implementations;

namespace AlvoVex.Services.Interfaces
{
    public interface IOfflineService
    {
        void Reinitialize();

        void Add(string key, long bookId);
        void Delete(long bookId);
        bool IsBookDownloaded(long bookId);

        Task<ResponseOfflineContent> GetContent(long bookId, System.Uri url);
        Task<Stream> GetContent(long bookId, string key);
    }
}
