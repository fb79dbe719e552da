/*
 * Internal handler for backend operations: CanHandle tells whether it accepts an operation,
 * Execute runs one, and SyncStorage reports a bool.
 */
using System.Threading.Tasks;
using AlvoVex.Models.RealmModels;

namespace AlvoVex.Services.Implementations
{
    internal interface IDynamicOfflineResourceService
    {
        Task<OperationResult> Execute(BackendOperation backendOperation);
        bool CanHandle(BackendOperation backendOperation);
        Task<bool> SyncStorage();
    }
}
