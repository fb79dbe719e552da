/*
 * Starts the Android app: a single-top launcher activity boots the Xamarin.Forms UI and routes the
 * hardware back button through the popup library. OnCreate runs in a fixed order: it swaps the
 * splash theme for the main one, initialises the plugins, registers services in AppContainer, and
 * only then loads the shared App, so App can resolve those services. It also keeps a static
 * reference to the activity.
 */
using Android.App;
using Android.OS;
using Android.Content.PM;

using FFImageLoading.Forms.Platform;

using Firebase.Analytics;

using Plugin.CurrentActivity;

using AlvoVex.Droid.Services;
using AlvoVex.Infrastructure;
using AlvoVex.Services;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;

using Rg.Plugins.Popup;

using Xamarin.Essentials;
using Xamarin.Essentials.Implementation;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Material.Android;
using Xamarin.Forms.Platform.Android;

namespace AlvoVex.Droid
{
    /// <summary>
    /// The declared screen-size and orientation changes keep rotation from recreating the activity
    /// and rerunning OnCreate.
    /// </summary>
    [Activity(Label = "AlvoVex", Icon = "@drawable/app_icon", Theme = "@style/MainTheme.Splash", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, LaunchMode = LaunchMode.SingleTop)]
    public class MainActivity : FormsAppCompatActivity
    {
        public static Android.Content.Context Context;

        public MainActivity()
        {
            // Set in the constructor, so Context is available before OnCreate runs; each new
            // instance overwrites it.
            Context = this;
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The splash theme named in the attribute is shown only until this call replaces it.
            SetTheme(Resource.Style.MainTheme);

            CrossCurrentActivity.Current.Init(this, savedInstanceState);

            // These must be set before base.OnCreate, which reads them when building the Forms
            // layout.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(savedInstanceState);

            Popup.Init(this, savedInstanceState);

            Forms.Init(this, savedInstanceState);
            FormsMaterial.Init(this, savedInstanceState);

            CachedImageRenderer.Init(true);
            CachedImageRenderer.InitImageViewHandler();

            RegisterTypes();

            LoadApplication(new App());

            FirebaseAnalytics.GetInstance(this.ApplicationContext);
        }

        public override void OnBackPressed()
        {
            // The popup library gets the back press first and calls base.OnBackPressed only if it
            // does not handle it.
            Popup.SendBackPressed(base.OnBackPressed);
        }

        void RegisterTypes()
        {
            BaseServiceRegistrator.RegisterCommonServices();

            AppContainer.RegisterType<IPerformanceMonitoringService, PerformanceMonitoringService>().SingleInstance();
            AppContainer.RegisterType<IAnalyticsService, AnalyticsService>().SingleInstance();
            AppContainer.RegisterType<IDeviceNameService, DeviceNameService>().SingleInstance();
            AppContainer.RegisterType<IReviewService, ReviewService>().SingleInstance();

            AppContainer.RegisterType<IProxyInfoProvider, ProxyInfoProvider>().SingleInstance();

            AppContainer.RegisterType<IPreferences, PreferencesImplementation>().SingleInstance();
            AppContainer.RegisterType<IAppInfo, AppInfoImplementation>().SingleInstance();
            AppContainer.RegisterType<IDeviceInfo, DeviceInfoImplementation>().SingleInstance();
            AppContainer.RegisterType<IBrowser, BrowserImplementation>().SingleInstance();

            // Every registration, shared and Android-specific, is made before the container is
            // built.
            AppContainer.BuildContainer();
        }
    }
}
