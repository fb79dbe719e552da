// Stand-in for the Android platform services of Xamarin.Forms (Xamarin.Forms.Platform.Android): main-thread dispatch, timers, ticker, device info, system resources and the app's stores.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using AIntent = Android.Content.Intent;
using AUri = Android.Net.Uri;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// The main thread is the thread that runs the main looper: BeginInvokeOnMainThread posts to
    /// it, and timers tick by posting their callback to it.
    /// </summary>
    internal sealed class AndroidPlatformServices : IPlatformServices
    {
        static readonly HttpClient _httpClient = new HttpClient();

        readonly Context _context;

        public AndroidPlatformServices(Context context)
        {
            _context = context;
        }

        public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// The answer here is always Light, whatever the device is set to. Xamarin.Forms reads the
        /// night-mode bits of the current configuration's UI mode and answers Dark when they say
        /// night.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action)
        {
            Looper.MainLooper.Post(action);
        }

        public Ticker CreateTicker()
        {
            return new AndroidTicker();
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// The text sizes of Android's type scale, in dp.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                    return 14;
                case NamedSize.Medium:
                    return 17;
                case NamedSize.Large:
                    return 22;
                case NamedSize.Body:
                    return 16;
                case NamedSize.Caption:
                    return 12;
                case NamedSize.Header:
                    return 96;
                case NamedSize.Title:
                    return 24;
                case NamedSize.Subtitle:
                    return 16;
                default:
                    return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        /// <summary>
        /// Asks the element's renderer; an element without one has no native size.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var renderer = Platform.GetRenderer(view);
            return renderer != null ? renderer.GetDesiredSize(widthConstraint, heightConstraint) : new SizeRequest(Size.Zero);
        }

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await _httpClient.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("HTTP Request", $"Could not retrieve {uri}, status code {response.StatusCode}");
                return null;
            }
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            return new AndroidIsolatedStorageFile();
        }

        /// <summary>
        /// Opens the address as Android does: a view intent, which the system hands to the browser.
        /// </summary>
        public void OpenUriAction(Uri uri)
        {
            _context.StartActivity(new AIntent(AIntent.ActionView, AUri.Parse(uri.OriginalString)));
        }

        /// <summary>
        /// Repeats while the callback returns true; each tick runs the callback on the main thread.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            var looper = Looper.MainLooper;
            Timer timer = null;
            timer = new Timer(_ =>
            {
                var posted = looper.Post(() =>
                {
                    if (callback())
                    {
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    }
                    else
                    {
                        timer.Dispose();
                    }
                });
                if (!posted)
                {
                    timer.Dispose();
                }
            });
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Closes the app as its activity finishing does: the main loop ends.
        /// </summary>
        public void QuitApplication()
        {
            if (_context is global::Android.App.Activity activity)
            {
                Looper.MainLooper.Post(activity.Finish);
            }
            else
            {
                Looper.MainLooper.Quit();
            }
        }
    }

    /// <summary>
    /// Drives Forms animations: while enabled, sends a signal on the main thread about every 16 ms
    /// (one frame), never queueing a second before the first has run.
    /// </summary>
    internal sealed class AndroidTicker : Ticker
    {
        const int FrameMilliseconds = 16;

        readonly object _lock = new object();
        Timer _timer;
        bool _framePending;
        Looper _frameLooper;

        protected override void EnableTimer()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                // Frames here come from a thread-pool timer every 16 ms and are not tied to the
                // display. Xamarin.Forms drives its Android ticker from a ValueAnimator, whose
                // updates follow the display's frames.
                _timer = new Timer(OnFrame, null, FrameMilliseconds, FrameMilliseconds);
            }
        }

        protected override void DisableTimer()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        void OnFrame(object state)
        {
            var looper = Looper.MainLooper;
            lock (_lock)
            {
                // A frame queued on a looper that has quit since (the app ended) was dropped.
                if ((_framePending && _frameLooper == looper) || _timer == null)
                {
                    return;
                }
                _framePending = true;
                _frameLooper = looper;
            }
            var posted = looper.Post(() =>
            {
                lock (_lock)
                {
                    _framePending = false;
                }
                SendSignals(-1);
            });
            if (!posted)
            {
                lock (_lock)
                {
                    _framePending = false;
                }
            }
        }
    }

    /// <summary>
    /// The screen of the device, from Xamarin.Essentials' main display: sizes in pixels, scaled
    /// by its density.
    /// </summary>
    internal sealed class AndroidDeviceInfo : DeviceInfo
    {
        public AndroidDeviceInfo()
        {
            var display = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo;
            // Orientation is read once here and never changes afterwards. In Xamarin.Forms the
            // device info updates CurrentOrientation when the activity's configuration changes.
            CurrentOrientation = display.Orientation == Xamarin.Essentials.DisplayOrientation.Portrait ? DeviceOrientation.Portrait : DeviceOrientation.Landscape;
        }

        public override Size PixelScreenSize
        {
            get
            {
                var display = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo;
                return new Size(display.Width, display.Height);
            }
        }

        public override Size ScaledScreenSize
        {
            get
            {
                var display = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo;
                return new Size(display.Width / display.Density, display.Height / display.Density);
            }
        }

        public override double ScalingFactor => Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density;
    }

    /// <summary>
    /// The system styles Device.Styles names; they carry no setters, so the app's own styles
    /// decide how text looks.
    /// </summary>
    internal sealed class AndroidSystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            // These styles are empty. Xamarin.Forms builds them from Android's text appearance
            // attributes, so there they carry font sizes and text colours.
            return new ResourceDictionary
            {
                [Device.Styles.TitleStyleKey] = new Style(typeof(Label)),
                [Device.Styles.SubtitleStyleKey] = new Style(typeof(Label)),
                [Device.Styles.BodyStyleKey] = new Style(typeof(Label)),
                [Device.Styles.CaptionStyleKey] = new Style(typeof(Label)),
                [Device.Styles.ListItemTextStyleKey] = new Style(typeof(Label)),
                [Device.Styles.ListItemDetailTextStyleKey] = new Style(typeof(Label)),
            };
        }
    }

    /// <summary>
    /// The app's files folder (LocalApplicationData), where Forms keeps its caches.
    /// </summary>
    internal sealed class AndroidIsolatedStorageFile : IIsolatedStorageFile
    {
        internal static string Root => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

        static string FullPath(string path)
        {
            return Path.Combine(Root, path);
        }

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(FullPath(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path)
        {
            return Task.FromResult(Directory.Exists(FullPath(path)));
        }

        public Task<bool> GetFileExistsAsync(string path)
        {
            return Task.FromResult(File.Exists(FullPath(path)));
        }

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path)
        {
            return Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(FullPath(path))));
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
        {
            return Task.FromResult<Stream>(new FileStream(FullPath(path), mode, access));
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return Task.FromResult<Stream>(new FileStream(FullPath(path), mode, access, share));
        }
    }

    /// <summary>
    /// Keeps Application.Properties in the app's files folder between runs.
    /// </summary>
    internal sealed class AndroidDeserializer : IDeserializer
    {
        const string PropertyStoreFile = "PropertyStore.forms";

        static readonly object _lock = new object();

        static string FilePath => Path.Combine(AndroidIsolatedStorageFile.Root, PropertyStoreFile);

        static DataContractSerializer CreateSerializer()
        {
            return new DataContractSerializer(typeof(Dictionary<string, object>));
        }

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            lock (_lock)
            {
                if (!File.Exists(FilePath))
                {
                    return Task.FromResult<IDictionary<string, object>>(null);
                }
                try
                {
                    using (var stream = File.OpenRead(FilePath))
                    {
                        return Task.FromResult<IDictionary<string, object>>((Dictionary<string, object>)CreateSerializer().ReadObject(stream));
                    }
                }
                catch (Exception e) when (e is SerializationException || e is System.Xml.XmlException)
                {
                    Log.Warning("Xamarin.Forms PropertyStore", $"Exception while reading Application properties: {e}");
                    return Task.FromResult<IDictionary<string, object>>(null);
                }
            }
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            lock (_lock)
            {
                var temporaryPath = FilePath + ".tmp";
                using (var stream = File.Create(temporaryPath))
                {
                    CreateSerializer().WriteObject(stream, new Dictionary<string, object>(properties));
                }
                File.Move(temporaryPath, FilePath, true);
            }
            return Task.CompletedTask;
        }
    }
}
