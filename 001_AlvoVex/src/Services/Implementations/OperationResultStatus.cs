/*
 * Records where an operation's result came from, such as the network, the cache, a dynamic offline
 * resource or an emulated or fake reply, or why it failed. Unknown is the zero default.
 */
using AlvoVex.Infrastructure;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Interfaces;

namespace AlvoVex.Services.Implementations
{
    public enum OperationResultStatus
    {
        Unknown,
        FromNetwork,
        FromCache,
        Error,
        FakePing,
        FakeSuccess,
        BackButton,
        StaticResource,
        FromDynamicOfflineResource,
        EmulatedResponse,
        NoNetwork
    }
}
