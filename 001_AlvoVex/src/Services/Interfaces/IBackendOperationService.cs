/*
 * Executes backend operations for a single book session and exposes that session's BookId, EpubId
 * and SessionId. It is IDisposable, so its owner must dispose it when finished. It raises
 * OnLoggedOut with BackToShelfEventArgs.
 */
using System;
using System.Threading.Tasks;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Implementations;

namespace AlvoVex.Services.Interfaces
{
    public interface IBackendOperationService : IDisposable
    {
        long BookId { get; }
        long EpubId { get; }
        string SessionId { get; }

        Task<bool> SyncDynamicOfflineResourceStorage();
        Task<OperationResult> Execute(BackendOperation backendOperation);
        Task<OperationResult> LoadExternalResource(BackendOperation backendOperation);

        event EventHandler<BackToShelfEventArgs> OnLoggedOut;
    }
}
