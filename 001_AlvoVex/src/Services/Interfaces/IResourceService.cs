/*
 * Loads a named resource as a Stream, a string or a byte array. It saves offline content from a
 * stream, either synchronously or asynchronously.
 */
using System.IO;
using System.Threading.Tasks;
using AlvoVex.Models.RealmModels;

namespace AlvoVex.Services.Interfaces
{
    public interface IResourceService
    {
        Stream LoadResourceStream(string resourceName);
        string LoadResourceString(string resourceName);
        byte[] LoadResourceBytes(string resourceName);
        void SaveOfflineContent(OfflineContent offlineContent, Stream contentStream);
        Task SaveOfflineContentAsync(OfflineContent offlineContent, Stream contentStream);
    }
}
