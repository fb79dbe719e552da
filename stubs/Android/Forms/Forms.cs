// Stand-in for Xamarin.Forms.Forms and FormsMaterial (Xamarin.Forms.Platform.Android): what the Android platform sets up for Forms before an app loads.
using System;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// The activity Forms was initialised with.
        /// </summary>
        public static Context Context { get; private set; }

        /// <summary>
        /// Sets the platform services (UI-thread dispatch on the main looper, timers, sizes), the
        /// device idiom (a tablet when the host plays one), the system resources and the
        /// properties store, then registers the [ExportRenderer] and [Dependency] attributes of
        /// the loaded assemblies.
        /// </summary>
        public static void Init(Context activity, Bundle bundle)
        {
            if (activity == null)
            {
                throw new ArgumentNullException(nameof(activity));
            }
            Context = activity;
            Device.PlatformServices = new AndroidPlatformServices(activity);
            Device.Info = new AndroidDeviceInfo();
            Device.SetIdiom(Host.IsTablet ? TargetIdiom.Tablet : TargetIdiom.Phone);
            Device.SetFlowDirection(FlowDirection.LeftToRight);

            DependencyService.Register<ISystemResourcesProvider, AndroidSystemResourcesProvider>();
            DependencyService.Register<IDeserializer, AndroidDeserializer>();

            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Material.Android
{
    public static class FormsMaterial
    {
        /// <summary>
        /// Nothing to do here: the app sets no Material visual, so the default renderers serve.
        /// </summary>
        public static void Init(global::Android.Content.Context context, global::Android.OS.Bundle bundle)
        {
        }
    }
}
