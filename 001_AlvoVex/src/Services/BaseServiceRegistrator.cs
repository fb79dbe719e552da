/*
 * Registers the app's service interfaces with AppContainer at startup, mapping each interface to
 * one implementation. RegisterCommonServices runs two helpers. One marks its registrations
 * SingleInstance, so one shared object serves every resolution. The other leaves the lifetime
 * unmarked. Everything here is static and holds no state of its own, and the registrations must be
 * made before any of these services is resolved from the container.
 */
using AlvoVex.Infrastructure;
using AlvoVex.Services.Interfaces;

namespace AlvoVex.Services
{
    public static class BaseServiceRegistrator
    {
        /// <summary>
        /// Entry point for the shared registrations: the singletons go in first, then the two
        /// unmarked types.
        /// </summary>
        public static void RegisterCommonServices()
        {
            RegisterSingletonsTypes();
            RegisterInstanceTypes();
        }

        private static void RegisterSingletonsTypes()
        {
            AppContainer.RegisterType<IAuthenticationService, Implementations.AuthenticationService>().SingleInstance();
            AppContainer.RegisterType<ILoginService, Implementations.LoginService>().SingleInstance();
            AppContainer.RegisterType<IBookDownloadService, Implementations.BookDownloadService>().SingleInstance();
            AppContainer.RegisterType<IBookService, Implementations.BookService>().SingleInstance();
            // DownloadManager comes from AlvoVex.Infrastructure rather than the Implementations
            // namespace, unlike the other entries here.
            AppContainer.RegisterType<IDownloadManager, DownloadManager>().SingleInstance();
            AppContainer.RegisterType<IApplicationUpdateService, Implementations.ApplicationUpdateService>().SingleInstance();
            AppContainer.RegisterType<IShelfNetworkService, Implementations.ShelfNetworkService>().SingleInstance();
            AppContainer.RegisterType<IContentNetworkService, Implementations.ContentNetworkService>().SingleInstance();
            AppContainer.RegisterType<INetworkAccessService, Implementations.NetworkAccessService>().SingleInstance();
            AppContainer.RegisterType<IErrorTrackerService, Implementations.ErrorTrackerService>().SingleInstance();
            AppContainer.RegisterType<IMessagingCenterService, Implementations.MessagingCenterService>().SingleInstance();
            AppContainer.RegisterType<IDeviceInfoService, Implementations.DeviceInfoService>().SingleInstance();
            AppContainer.RegisterType<ITracingService, Implementations.TracingService>().SingleInstance();
            AppContainer.RegisterType<ILanguageService, Implementations.LanguageService>().SingleInstance();
            AppContainer.RegisterType<IOfflineService, Implementations.OfflineService>().SingleInstance();
            AppContainer.RegisterType<IResourceService, Implementations.ResourceService>().SingleInstance();
        }

        /// <summary>
        /// These registrations carry no SingleInstance call, so these two types take the
        /// container's default lifetime instead of being shared like the ones above.
        /// </summary>
        private static void RegisterInstanceTypes()
        {
            AppContainer.RegisterType<IBackendOperationService, Implementations.BackendOperationService>();
            AppContainer.RegisterType<INetworkService, Implementations.NetworkService>();
        }
    }
}
