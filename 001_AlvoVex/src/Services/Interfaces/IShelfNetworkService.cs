/*
 * Fetches subscriptions as a NetworkResponse wrapping a ShelfAssetsModel.
 */
using System.Threading.Tasks;
using AlvoVex.Models.NetworkModels;

namespace AlvoVex.Services.Interfaces
{
    public interface IShelfNetworkService
    {
        Task<NetworkResponse<ShelfAssetsModel>> GetSubscriptions();
    }
}
