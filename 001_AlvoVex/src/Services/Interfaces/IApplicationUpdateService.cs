/*
 * Asynchronously checks whether a newer application version exists.
 */
using System.Threading.Tasks;
using AlvoVex.Models.NetworkModels;

namespace AlvoVex.Services.Interfaces
{
    public interface IApplicationUpdateService
    {
        Task CheckForNewVersion();
    }
}
