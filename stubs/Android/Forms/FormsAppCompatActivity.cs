// Stand-in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity: the activity that runs a Forms app, its lifecycle and the pages it shows.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// LoadApplication makes the app current and shows its pages; the first OnStart starts it,
    /// OnPause or OnStop puts it to sleep and the next OnResume wakes it. Back goes to the top
    /// modal page or the main page before the activity.
    /// </summary>
    public class FormsAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        Application _application;
        AppPlatform _platform;
        bool _started;
        bool _asleep;

        /// <summary>
        /// The layout of the tab bar for tabs at the top.
        /// </summary>
        public static int TabLayoutResource { get; set; }

        /// <summary>
        /// The layout of the navigation bar.
        /// </summary>
        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            if (!Forms.IsInitialized)
            {
                throw new InvalidOperationException("Call Forms.Init (Activity, Bundle) before LoadApplication.");
            }
            _application = application ?? throw new ArgumentNullException(nameof(application));
            Application.SetCurrentApplication(application);
            ReleasePlatform();
            _platform = new AppPlatform(this, application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (_application != null && !_started)
            {
                _started = true;
                _application.SendStart();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (_application != null && _asleep)
            {
                _asleep = false;
                _application.SendResume();
            }
        }

        protected override void OnPause()
        {
            Sleep();
            base.OnPause();
        }

        protected override void OnStop()
        {
            Sleep();
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            ReleasePlatform();
            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            if (_platform != null && _platform.SendBackButtonPressed())
            {
                return;
            }
            base.OnBackPressed();
        }

        /// <summary>
        /// Takes the app's pages off the screen: open popups close, the shown pages disappear and
        /// their renderers are disposed.
        /// </summary>
        internal Task ReleasePlatform()
        {
            var platform = _platform;
            _platform = null;
            return platform?.CloseAsync() ?? Task.CompletedTask;
        }

        void Sleep()
        {
            if (_application != null && _started && !_asleep)
            {
                _asleep = true;
                _application.SendSleep();
            }
        }
    }

    /// <summary>
    /// The screen of a Forms app: the main page, the modal pages over it and the popups over
    /// those, each with its renderer tree. The shown pages are the top modal page (or the main
    /// page) and the current pages inside it; pages that come on screen get Appearing, pages that
    /// leave it Disappearing, and the page a person sees is reported to the Host. Alerts, action
    /// sheets and prompts go to the Host too.
    /// </summary>
    internal sealed class AppPlatform
    {
        readonly Context _context;
        readonly Application _application;
        readonly Dictionary<Page, IVisualElementRenderer> _rootRenderers = new Dictionary<Page, IVisualElementRenderer>();
        readonly object _subscriber = new object();
        List<Page> _shownChain = new List<Page>();
        Page _shownPage;
        bool _updating;
        bool _updatePending;
        bool _closed;

        public AppPlatform(Context context, Application application)
        {
            _context = context;
            _application = application;
            _application.PropertyChanged += OnApplicationPropertyChanged;
            _application.ModalPushed += OnModalPushed;
            _application.ModalPopped += OnModalPopped;
            PopupNavigation.Instance.Pushed += OnPopupChanged;
            PopupNavigation.Instance.Popped += OnPopupChanged;
            MessagingCenter.Subscribe<Page, AlertArguments>(_subscriber, Page.AlertSignalName, (sender, arguments) => Host.ShowDialog(HostDialog.ForAlert(arguments)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(_subscriber, Page.ActionSheetSignalName, (sender, arguments) => Host.ShowDialog(HostDialog.ForActionSheet(arguments)));
            MessagingCenter.Subscribe<Page, PromptArguments>(_subscriber, Page.PromptSignalName, (sender, arguments) => Host.ShowDialog(HostDialog.ForPrompt(arguments)));
            Update();
        }

        /// <summary>
        /// Back: the top modal page handles it or closes; else the main page handles it (a
        /// navigation page pops). False when nothing took it.
        /// </summary>
        public bool SendBackButtonPressed()
        {
            var main = _application.MainPage;
            if (main == null)
            {
                return false;
            }
            var modals = main.Navigation.ModalStack;
            if (modals.Count > 0)
            {
                if (!modals[modals.Count - 1].SendBackButtonPressed())
                {
                    main.Navigation.PopModalAsync();
                }
                return true;
            }
            return main.SendBackButtonPressed();
        }

        /// <summary>
        /// Completes when the popups have closed (one still closing with its animation gets five
        /// seconds); the rest closes at once.
        /// </summary>
        public Task CloseAsync()
        {
            if (_closed)
            {
                return Task.CompletedTask;
            }
            _closed = true;
            var removals = PopupNavigation.Instance.PopupStack.Reverse().ToArray()
                .Select(popup => PopupNavigation.Instance.RemovePageAsync(popup, false)).ToArray();
            _application.PropertyChanged -= OnApplicationPropertyChanged;
            _application.ModalPushed -= OnModalPushed;
            _application.ModalPopped -= OnModalPopped;
            PopupNavigation.Instance.Pushed -= OnPopupChanged;
            PopupNavigation.Instance.Popped -= OnPopupChanged;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(_subscriber, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(_subscriber, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(_subscriber, Page.PromptSignalName);
            for (var i = _shownChain.Count - 1; i >= 0; i--)
            {
                _shownChain[i].PropertyChanged -= OnShownPagePropertyChanged;
                _shownChain[i].SendDisappearing();
            }
            _shownChain.Clear();
            foreach (var renderer in _rootRenderers.Values)
            {
                renderer.Dispose();
            }
            _rootRenderers.Clear();
            return Task.WhenAny(Task.WhenAll(removals), Task.Delay(TimeSpan.FromSeconds(5)));
        }

        void OnApplicationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage))
            {
                Update();
            }
        }

        void OnModalPushed(object sender, ModalPushedEventArgs e)
        {
            Update();
        }

        void OnModalPopped(object sender, ModalPoppedEventArgs e)
        {
            Update();
        }

        void OnPopupChanged(object sender, PopupNavigationEventArgs e)
        {
            Update();
        }

        void OnShownPagePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NavigationPage.CurrentPage))
            {
                Update();
            }
        }

        /// <summary>
        /// Brings the screen up to date; a change made by a page's Appearing while this runs is
        /// taken in right after.
        /// </summary>
        void Update()
        {
            if (_closed)
            {
                return;
            }
            if (_updating)
            {
                _updatePending = true;
                return;
            }
            _updating = true;
            try
            {
                do
                {
                    _updatePending = false;
                    UpdateScreen();
                }
                while (_updatePending && !_closed);
            }
            finally
            {
                _updating = false;
            }
        }

        void UpdateScreen()
        {
            var main = _application.MainPage;
            var modals = main != null ? main.Navigation.ModalStack.ToList() : new List<Page>();
            var popups = PopupNavigation.Instance.PopupStack.Cast<Page>().ToList();
            var roots = new List<Page>();
            if (main != null)
            {
                roots.Add(main);
            }
            roots.AddRange(modals);
            roots.AddRange(popups);

            var chain = new List<Page>();
            for (var page = modals.LastOrDefault() ?? main; page != null && !chain.Contains(page); page = (page as IPageContainer<Page>)?.CurrentPage)
            {
                chain.Add(page);
            }

            for (var i = _shownChain.Count - 1; i >= 0; i--)
            {
                var page = _shownChain[i];
                if (!chain.Contains(page))
                {
                    page.PropertyChanged -= OnShownPagePropertyChanged;
                    page.SendDisappearing();
                }
            }

            foreach (var root in _rootRenderers.Keys.Where(root => !roots.Contains(root)).ToList())
            {
                _rootRenderers[root].Dispose();
                _rootRenderers.Remove(root);
            }
            var screen = ScreenBounds();
            foreach (var root in roots.Where(root => !_rootRenderers.ContainsKey(root)))
            {
                _rootRenderers[root] = Platform.CreateRendererWithContext(root, _context);
                root.Layout(screen);
            }
            foreach (var page in chain)
            {
                page.ForceLayout();
            }

            foreach (var page in chain.Where(page => !_shownChain.Contains(page)))
            {
                page.PropertyChanged += OnShownPagePropertyChanged;
            }
            _shownChain = chain;

            var shown = popups.LastOrDefault() ?? chain.LastOrDefault();
            if (shown != _shownPage)
            {
                _shownPage = shown;
                if (shown != null)
                {
                    Host.OnPageShown(shown);
                }
            }

            foreach (var page in chain)
            {
                page.SendAppearing();
                if (_updatePending)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The whole screen, in Forms units.
        /// </summary>
        static Rectangle ScreenBounds()
        {
            var display = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo;
            return new Rectangle(0, 0, display.Width / display.Density, display.Height / display.Density);
        }
    }
}
