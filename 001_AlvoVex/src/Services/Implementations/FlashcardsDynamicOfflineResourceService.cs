/*
 * Handles flashcard deck requests by passing each one to the server when the network is up and,
 * offline, answering locally without storing anything. Offline GETs get an empty first page in the
 * meta/objects shape, other offline methods get an empty JSON response, and both are marked
 * EmulatedResponse.
 */
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Interfaces;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AlvoVex.Helpers;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;

namespace AlvoVex.Services.Implementations
{
    internal class FlashcardsDynamicOfflineResourceService : IDynamicOfflineResourceService
    {
        private IBackendOperationService _backendOperationService;
        private INetworkAccessService _networkAccessService;


        public FlashcardsDynamicOfflineResourceService(
            IBackendOperationService backendOperationService)
        {
            _backendOperationService = backendOperationService;
            _networkAccessService = DependencyService.Resolve<INetworkAccessService>();
        }

        /// <summary>
        /// Same host and path test as the bookmark service, for the flashcard deck endpoint,
        /// ignoring case.
        /// </summary>
        public bool CanHandle(BackendOperation backendOperation)
        {
            return backendOperation.Url.Host.Equals(AlvoVex.Infrastructure.Settings.PLATFORM_HOST,
                       StringComparison.InvariantCultureIgnoreCase) &&
                   backendOperation.Url.AbsolutePath.StartsWith("/api/v2/flashcarddeck/",
                       StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Nothing is cached, so there is nothing to sync and the result is always true.
        /// </summary>
        public Task<bool> SyncStorage()
        {
            return Task.FromResult(true);
        }

        public async Task<OperationResult> Execute(BackendOperation backendOperation)
        {
            // Online, the request and the server reply pass through unchanged, whatever the
            // method.
            if (_networkAccessService.IsNetworkAccessible())
            {
                return await _backendOperationService.LoadExternalResource(backendOperation);
            }

            // The fixed page reports zero items with limit 50 and no next or previous link, so a
            // paging client stops after one request.
            if (backendOperation.HttpMethod == HttpMethod.Get)
            {
                return new OperationResult()
                {
                    Response = new HttpResponseMessage()
                    {
                        StatusCode = HttpStatusCode.OK,
                        Content = new StringContent("{\"meta\": {\"limit\": 50, \"next\": null, \"offset\": 0, \"previous\": null, \"total_count\": 0}, \"objects\": []}", Encoding.UTF8, "application/json"),
                    },
                    Status = OperationResultStatus.EmulatedResponse,
                };
            }
            
            // Offline writes are neither sent nor queued; the caller just gets an empty response.
            return new OperationResult()
            {
                Status = OperationResultStatus.EmulatedResponse,
                Response = NetworkOperationHelper.GetEmptyResponse("application/json")
            };
        }
    }
}
