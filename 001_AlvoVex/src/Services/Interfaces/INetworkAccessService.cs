/*
 * Reports, as a single bool, whether the network is accessible.
 */
namespace AlvoVex.Services.Interfaces
{
    public interface INetworkAccessService
    {
        bool IsNetworkAccessible();
    }
}
