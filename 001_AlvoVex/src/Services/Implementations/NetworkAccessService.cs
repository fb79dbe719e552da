/*
 * Counts the network as accessible only when Xamarin.Essentials reports full internet access.
 */
using Xamarin.Essentials;
using Xamarin.Essentials.Interfaces;

namespace AlvoVex.Services.Implementations
{
    public class NetworkAccessService : AlvoVex.Services.Interfaces.INetworkAccessService
    {
        public bool IsNetworkAccessible()
        {
            return Connectivity.NetworkAccess == NetworkAccess.Internet;
        }
    }
}
