/*
 * Network calls around book content: the viewer response and model for a platform-owned book,
 * offline URL sessions and their invalidation, content fetched by URL, and sending or reading
 * device info. Each returns a NetworkResponse that is typed by its payload, except
 * InvalidateOfflineSession.
 */
using System.Threading.Tasks;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Services.Implementations;

namespace AlvoVex.Services.Interfaces
{
    public interface IContentNetworkService
    {
        Task<NetworkResponse<MobileViewerResponse>> GetMobileViewerResponse(long platformOwnedBookId);
        Task<NetworkResponse<MobileViewerModel>> GetMobileViewerModel(long platformOwnedBookId, bool tracePerformance);
        /// <summary>
        /// The passed trace receives the offline-session metrics; the deviceInfoId is sent with the
        /// request.
        /// </summary>
        Task<NetworkResponse<OfflineResponse>> GetOfflineUrlsForBook(long platformOwnedBookId, IPerformanceTrace performanceTrace, string deviceInfoId);
        /// <summary>
        /// These return types are qualified with ContentNetworkService, so this file depends on
        /// that name in AlvoVex.Services.Implementations.
        /// </summary>
        Task<NetworkResponse<ContentNetworkService.ActiveOfflineSession>> GetActiveSessions(long platformOwnedBookId);
        Task<NetworkResponse<NetworkOfflineContent>> GetContent(string url);
        Task<NetworkResponse> InvalidateOfflineSession(long offlineSessionId);
        Task<NetworkResponse<ContentNetworkService.DeviceInfoResponse>> SendDeviceInfo();
        Task<NetworkResponse<ContentNetworkService.DeviceInfoResponse>> GetDeviceInfo(string deviceInfoId);
    }
}
