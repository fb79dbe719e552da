// Stand-in for the Android system's part in running the app: it starts the launcher activity, runs the main (UI) thread and shows what the app puts on screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Internals;
using AListView = Android.Widget.ListView;
using AView = Android.Views.View;

namespace Xamarin.Forms.Platform.Android
{
    public enum HostDialogKind
    {
        Alert,
        ActionSheet,
        Prompt,
    }

    /// <summary>
    /// An alert, action sheet or prompt on screen, open until answered.
    /// </summary>
    public sealed class HostDialog
    {
        Action<object> _setResult;

        HostDialog(HostDialogKind kind, string title, string message, string accept, string cancel, string destruction, IEnumerable<string> buttons, Action<object> setResult)
        {
            Kind = kind;
            Title = title;
            Message = message;
            Accept = accept;
            Cancel = cancel;
            Destruction = destruction;
            Buttons = buttons.Where(button => button != null).ToArray();
            _setResult = setResult;
        }

        public HostDialogKind Kind { get; }

        public string Title { get; }

        public string Message { get; }

        public string Accept { get; }

        public string Cancel { get; }

        public string Destruction { get; }

        /// <summary>
        /// Every button, in the order shown.
        /// </summary>
        public IReadOnlyList<string> Buttons { get; }

        internal static HostDialog ForAlert(AlertArguments arguments)
        {
            return new HostDialog(HostDialogKind.Alert, arguments.Title, arguments.Message, arguments.Accept, arguments.Cancel, null,
                new[] { arguments.Accept, arguments.Cancel }, result => arguments.SetResult((bool)result));
        }

        internal static HostDialog ForActionSheet(ActionSheetArguments arguments)
        {
            var buttons = new List<string> { arguments.Destruction };
            buttons.AddRange(arguments.Buttons ?? Enumerable.Empty<string>());
            buttons.Add(arguments.Cancel);
            return new HostDialog(HostDialogKind.ActionSheet, arguments.Title, null, null, arguments.Cancel, arguments.Destruction,
                buttons, result => arguments.SetResult((string)result));
        }

        internal static HostDialog ForPrompt(PromptArguments arguments)
        {
            return new HostDialog(HostDialogKind.Prompt, arguments.Title, arguments.Message, arguments.Accept, arguments.Cancel, null,
                new[] { arguments.Accept, arguments.Cancel }, result => arguments.SetResult((string)result));
        }

        public override string ToString()
        {
            var kind = Kind == HostDialogKind.ActionSheet ? "Action sheet" : Kind.ToString();
            var parts = new List<string> { Title ?? string.Empty };
            if (Kind != HostDialogKind.ActionSheet)
            {
                parts.Add(Message ?? string.Empty);
            }
            parts.Add(string.Join(", ", Buttons));
            return $"{kind}: {string.Join(" | ", parts)}";
        }

        /// <summary>
        /// What a tap on the button gives the app: an alert true for its accept button and false
        /// for its cancel button; an action sheet the button's title; a prompt null for cancel.
        /// </summary>
        internal object ResultForButton(string button, out string match)
        {
            match = Buttons.FirstOrDefault(b => string.Equals(b, button, StringComparison.OrdinalIgnoreCase));
            switch (Kind)
            {
                case HostDialogKind.Alert:
                    if (match == null)
                    {
                        break;
                    }
                    return Accept != null && string.Equals(match, Accept, StringComparison.OrdinalIgnoreCase);
                case HostDialogKind.ActionSheet:
                    if (match == null)
                    {
                        break;
                    }
                    return match;
                case HostDialogKind.Prompt:
                    if (match == null || !string.Equals(match, Cancel, StringComparison.OrdinalIgnoreCase))
                    {
                        match = Accept;
                        return button;
                    }
                    return null;
            }
            throw new ArgumentException($"\"{button}\" is not a button of the open {this}.", nameof(button));
        }

        internal void SetResult(object result)
        {
            var setResult = Interlocked.Exchange(ref _setResult, null);
            setResult?.Invoke(result);
        }
    }

    /// <summary>
    /// Plays the Android system for the app: starts the [Activity(MainLauncher = true)] class
    /// (OnCreate, OnStart, OnResume), runs the main looper on the UI thread, and at the end runs
    /// OnPause and OnStop (and OnDestroy when the activity finished). It writes to the log what a
    /// person would see: "Page shown: Name", alerts, action sheets and prompts, which stay open
    /// until answered as a tap would answer them.
    /// </summary>
    public static class Host
    {
        static readonly object _lock = new object();
        static readonly List<HostDialog> _pendingDialogs = new List<HostDialog>();
        static readonly List<string> _shownPages = new List<string>();
        static Looper _looper;
        static Activity _activity;
        static Thread _loopThread;
        static bool _resumed;
        static volatile bool _stopRequested;
        static Exception _loopException;
        static TaskCompletionSource<bool> _loopEnded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Whether the device is a tablet (set at start).
        /// </summary>
        public static bool IsTablet { get; private set; }

        /// <summary>
        /// The running launcher activity, or null.
        /// </summary>
        public static Activity Activity => _activity;

        /// <summary>
        /// The page a person sees: the top popup, else the current page of the top modal page or
        /// of the main page.
        /// </summary>
        public static Page CurrentPage { get; private set; }

        /// <summary>
        /// The type names of the pages shown since the start, oldest first.
        /// </summary>
        public static IReadOnlyList<string> ShownPages
        {
            get
            {
                lock (_lock)
                {
                    return _shownPages.ToArray();
                }
            }
        }

        /// <summary>
        /// The open alerts, action sheets and prompts, the top one last.
        /// </summary>
        public static IReadOnlyList<HostDialog> PendingDialogs
        {
            get
            {
                lock (_lock)
                {
                    return _pendingDialogs.ToArray();
                }
            }
        }

        /// <summary>
        /// The exception that ended the UI loop (the app crashed), or null.
        /// </summary>
        public static Exception LoopException => _loopException;

        public static event EventHandler<Page> PageShown;

        public static event EventHandler<HostDialog> DialogShown;

        /// <summary>
        /// Starts the app on a new UI thread and returns once OnResume has run.
        /// </summary>
        public static void Start(bool tablet = false)
        {
            var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
            {
                if (_loopThread != null)
                {
                    throw new InvalidOperationException("The app is already running; Stop it first.");
                }
                _loopThread = new Thread(() =>
                {
                    PrepareUiThread();
                    try
                    {
                        Launch(tablet);
                    }
                    catch (Exception e)
                    {
                        started.SetException(e);
                        Cleanup();
                        return;
                    }
                    started.SetResult(true);
                    RunLoop();
                })
                {
                    Name = "main",
                    IsBackground = true,
                };
                _loopThread.Start();
            }
            try
            {
                started.Task.GetAwaiter().GetResult();
            }
            catch
            {
                _loopThread.Join();
                lock (_lock)
                {
                    _loopThread = null;
                }
                throw;
            }
        }

        /// <summary>
        /// Starts the app on the calling thread, which becomes the UI thread, and runs the UI loop
        /// until the app is stopped or finishes. Returns 0, or 1 when the app crashed.
        /// </summary>
        public static int Run(bool tablet = false)
        {
            lock (_lock)
            {
                if (_loopThread != null)
                {
                    throw new InvalidOperationException("The app is already running.");
                }
                _loopThread = Thread.CurrentThread;
            }
            try
            {
                PrepareUiThread();
                try
                {
                    Launch(tablet);
                }
                catch (Exception e)
                {
                    _loopException = e;
                    Console.Error.WriteLine("FATAL EXCEPTION: main" + Environment.NewLine + e);
                    Cleanup();
                    return 1;
                }
                RunLoop();
                return _loopException == null ? 0 : 1;
            }
            finally
            {
                lock (_lock)
                {
                    _loopThread = null;
                }
            }
        }

        /// <summary>
        /// Asks the app to stop, as leaving it does: on the UI thread, OnPause and OnStop run, the
        /// app's pages and popups close and the loop ends.
        /// </summary>
        public static void RequestStop()
        {
            _stopRequested = true;
            var looper = _looper;
            looper?.Post(async () =>
            {
                PauseAndStop();
                // As on a phone, the process outlives its stopped activity a little: work the app
                // has started (a sync awaiting the server) ends before the loop does, not halfway
                // with its locks held, until the loop has been idle for 100 ms (at most 5 s).
                for (var waited = 0; waited < 5000; waited += 100)
                {
                    var handled = looper.Handled;
                    await Task.Delay(100);
                    if (looper.Handled == handled + 1)
                    {
                        break;
                    }
                }
                if (_activity is FormsAppCompatActivity formsActivity)
                {
                    await formsActivity.ReleasePlatform();
                }
                looper.Quit();
            });
        }

        /// <summary>
        /// Stops the app started with Start and waits for its UI thread to end; throws when the
        /// app crashed. Afterwards the app can be started again.
        /// </summary>
        public static void Stop()
        {
            Thread thread;
            lock (_lock)
            {
                thread = _loopThread;
            }
            if (thread == null)
            {
                return;
            }
            RequestStop();
            if (!thread.Join(TimeSpan.FromSeconds(60)))
            {
                throw new TimeoutException("The UI thread did not end within 60 seconds.");
            }
            lock (_lock)
            {
                _loopThread = null;
            }
            _stopRequested = false;
            // The app's process ends here: its pages' MessagingCenter subscriptions end with it.
            typeof(MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.NonPublic | BindingFlags.Static)?.Invoke(null, null);
            if (_loopException != null)
            {
                throw new InvalidOperationException("The app crashed: the UI loop ended with an exception.", _loopException);
            }
        }

        /// <summary>
        /// Runs the function on the UI thread and returns its result (or throws its exception).
        /// </summary>
        public static T InvokeOnUi<T>(Func<T> function)
        {
            var looper = RunningLooper();
            if (looper.IsCurrentThread)
            {
                return function();
            }
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            PostOrThrow(looper, () =>
            {
                try
                {
                    result.SetResult(function());
                }
                catch (Exception e)
                {
                    result.SetException(e);
                }
            });
            Task.WaitAny(result.Task, _loopEnded.Task);
            if (!result.Task.IsCompleted)
            {
                throw new InvalidOperationException("The UI loop ended before the action ran.", _loopException);
            }
            return result.Task.GetAwaiter().GetResult();
        }

        public static void InvokeOnUi(Action action)
        {
            InvokeOnUi(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// Starts the asynchronous function on the UI thread (its awaits come back to the UI
        /// thread) and completes with it.
        /// </summary>
        public static Task<T> RunOnUi<T>(Func<Task<T>> function)
        {
            var looper = RunningLooper();
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            PostOrThrow(looper, async () =>
            {
                try
                {
                    result.SetResult(await function());
                }
                catch (Exception e)
                {
                    result.SetException(e);
                }
            });
            _loopEnded.Task.ContinueWith(_ => result.TrySetException(new InvalidOperationException("The UI loop ended before the action finished.", _loopException)));
            return result.Task;
        }

        public static Task RunOnUi(Func<Task> function)
        {
            return RunOnUi(async () =>
            {
                await function();
                return true;
            });
        }

        /// <summary>
        /// Presses the device's Back button.
        /// </summary>
        public static void PressBack()
        {
            InvokeOnUi(() => RunningActivity().OnBackPressed());
        }

        /// <summary>
        /// Leaves the app for the home screen: OnPause and OnStop run, as on the way out.
        /// </summary>
        public static void Leave()
        {
            InvokeOnUi(PauseAndStop);
        }

        /// <summary>
        /// Comes back to the app left with Leave: OnStart and OnResume run.
        /// </summary>
        public static void Return()
        {
            InvokeOnUi(() =>
            {
                if (!_resumed)
                {
                    RunningActivity().PerformStart();
                    RunningActivity().PerformResume();
                    _resumed = true;
                }
            });
        }

        /// <summary>
        /// Waits until a page of the named type is the page shown, and returns it.
        /// </summary>
        public static Page WaitForPage(string typeName, TimeSpan timeout)
        {
            if (!SpinWait.SpinUntil(() => CurrentPage?.GetType().Name == typeName || _loopEnded.Task.IsCompleted, timeout) || CurrentPage?.GetType().Name != typeName)
            {
                throw new TimeoutException($"{typeName} was not shown within {timeout}; shown: {CurrentPage?.GetType().Name ?? "nothing"}.");
            }
            return CurrentPage;
        }

        /// <summary>
        /// Waits until an alert, action sheet or prompt is open, and returns the top one.
        /// </summary>
        public static HostDialog WaitForDialog(TimeSpan timeout)
        {
            HostDialog dialog = null;
            if (!SpinWait.SpinUntil(() => (dialog = PendingDialogs.LastOrDefault()) != null || _loopEnded.Task.IsCompleted, timeout) || dialog == null)
            {
                throw new TimeoutException($"No dialog was shown within {timeout}.");
            }
            return dialog;
        }

        /// <summary>
        /// Answers the open alert with its accept (true) or cancel (false) button, or cancels the
        /// open action sheet or prompt (false).
        /// </summary>
        public static void Answer(bool accept)
        {
            var dialog = TopDialog();
            if (dialog.Kind == HostDialogKind.Alert)
            {
                Answer(dialog, accept && dialog.Accept != null ? dialog.Accept : dialog.Cancel, accept && dialog.Accept != null);
            }
            else if (!accept)
            {
                Answer(dialog, dialog.Cancel, null);
            }
            else
            {
                throw new ArgumentException($"An {dialog.Kind} is answered with a button title or text.", nameof(accept));
            }
        }

        /// <summary>
        /// Taps the button of the open dialog with this title; for a prompt, enters the text and
        /// accepts (or cancels when the text is the cancel button's title).
        /// </summary>
        public static void Answer(string buttonOrText)
        {
            var dialog = TopDialog();
            var result = dialog.ResultForButton(buttonOrText, out var button);
            Answer(dialog, button, result);
        }

        /// <summary>
        /// A person's answer typed as a line. To an open alert, action sheet or prompt: a button
        /// title, "ok"/"yes" for the accept button, "cancel"/"no" for the cancel button, or a
        /// prompt's text. Otherwise a tap on that text on the top dialog (a list row) or the top
        /// popup (a button). Writes to the log what it did.
        /// </summary>
        public static bool AnswerLine(string line)
        {
            line = line?.Trim();
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }
            try
            {
                HostDialog dialog;
                lock (_lock)
                {
                    dialog = _pendingDialogs.LastOrDefault();
                }
                if (dialog == null)
                {
                    if (!InvokeOnUi(() => TapText(line)))
                    {
                        WriteLog($"Host: nothing on screen reads \"{line}\".");
                        return false;
                    }
                }
                else if (dialog.Buttons.Any(button => string.Equals(button, line, StringComparison.OrdinalIgnoreCase)) || dialog.Kind == HostDialogKind.Prompt)
                {
                    Answer(line);
                }
                else if (IsOneOf(line, "ok", "yes", "accept") && dialog.Kind == HostDialogKind.Alert)
                {
                    Answer(true);
                }
                else if (IsOneOf(line, "cancel", "no"))
                {
                    Answer(false);
                }
                else
                {
                    Answer(line);
                }
                return true;
            }
            catch (Exception e) when (e is InvalidOperationException || e is ArgumentException)
            {
                WriteLog("Host: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Taps the text on the top Android dialog (its list row, or the view), a button with
        /// that text on the top popup, or else, with no dialog open, the text on the main page's
        /// own views (a tab of its tab bar).
        /// </summary>
        static bool TapText(string text)
        {
            var dialog = Dialog.Showing.LastOrDefault();
            var tap = dialog != null ? FindTap(dialog.Window.DecorView, text) : null;
            var button = PopupNavigation.Instance.PopupStack.LastOrDefault()?.Descendants().OfType<Button>()
                .FirstOrDefault(b => b.IsVisible && string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase));
            if (tap == null && button != null)
            {
                tap = ((IButtonController)button).SendClicked;
            }
            var main = Platform.GetRenderer(Application.Current?.MainPage)?.View;
            if (tap == null && dialog == null && main != null)
            {
                tap = FindTap(main, text);
            }
            if (tap == null)
            {
                return false;
            }
            WriteLog("Tapped: " + text);
            tap();
            return true;
        }

        /// <summary>
        /// The tap on the text view that reads the text: a click on its list row, or on the view,
        /// which goes up to the first view that takes it.
        /// </summary>
        static Action FindTap(AView view, string text)
        {
            if (view is TextView textView && string.Equals(textView.Text, text, StringComparison.OrdinalIgnoreCase))
            {
                AView row = textView;
                while (row.Parent != null && !(row.Parent is AListView))
                {
                    row = row.Parent;
                }
                if (row.Parent is AListView list)
                {
                    for (var position = 0; position < list.ChildCount; position++)
                    {
                        if (list.GetChildAt(position) == row)
                        {
                            var rowPosition = position;
                            return () => list.PerformItemClick(rowPosition);
                        }
                    }
                }
                return () =>
                {
                    for (AView clicked = textView; clicked != null && !clicked.PerformClick(); clicked = clicked.Parent)
                    {
                    }
                };
            }
            if (view is ViewGroup group)
            {
                for (var i = 0; i < group.ChildCount; i++)
                {
                    var tap = FindTap(group.GetChildAt(i), text);
                    if (tap != null)
                    {
                        return tap;
                    }
                }
            }
            return null;
        }

        internal static void OnPageShown(Page page)
        {
            var name = page.GetType().Name;
            lock (_lock)
            {
                _shownPages.Add(name);
            }
            CurrentPage = page;
            var texts = page is PopupPage ? string.Join(" | ", page.Descendants().OfType<VisualElement>().Where(e => e.IsVisible).Select(TextOf).Where(t => !string.IsNullOrEmpty(t))) : string.Empty;
            WriteLog("Page shown: " + name + (texts.Length > 0 ? $" ({texts})" : string.Empty));
            PageShown?.Invoke(null, page);
        }

        internal static void ShowDialog(HostDialog dialog)
        {
            lock (_lock)
            {
                _pendingDialogs.Add(dialog);
            }
            WriteLog(dialog.ToString());
            DialogShown?.Invoke(null, dialog);
        }

        static void Answer(HostDialog dialog, string button, object result)
        {
            lock (_lock)
            {
                if (!_pendingDialogs.Remove(dialog))
                {
                    throw new InvalidOperationException("The dialog is no longer open.");
                }
            }
            var kind = dialog.Kind == HostDialogKind.ActionSheet ? "Action sheet" : dialog.Kind.ToString();
            WriteLog($"{kind} answered: {(dialog.Kind == HostDialogKind.Prompt && result != null ? $"\"{result}\"" : button ?? "(none)")}");
            var looper = _looper;
            if (looper == null || looper.IsCurrentThread)
            {
                dialog.SetResult(result);
            }
            else
            {
                looper.Post(() => dialog.SetResult(result));
            }
        }

        static HostDialog TopDialog()
        {
            lock (_lock)
            {
                return _pendingDialogs.LastOrDefault() ?? throw new InvalidOperationException("No alert, action sheet or prompt is open.");
            }
        }

        /// <summary>
        /// What the element reads: a label's or button's text.
        /// </summary>
        public static string TextOf(VisualElement element)
        {
            switch (element)
            {
                case Label label:
                    return label.FormattedText?.ToString() ?? label.Text;
                case Button button:
                    return button.Text;
                default:
                    return null;
            }
        }

        static bool IsOneOf(string value, params string[] words)
        {
            return words.Any(word => string.Equals(word, value, StringComparison.OrdinalIgnoreCase));
        }

        static void WriteLog(string line)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }

        static Looper RunningLooper()
        {
            return _looper ?? throw new InvalidOperationException("The app is not running.");
        }

        static Activity RunningActivity()
        {
            return _activity ?? throw new InvalidOperationException("The app is not running.");
        }

        static void PostOrThrow(Looper looper, Action action)
        {
            if (!looper.Post(action))
            {
                throw new InvalidOperationException("The UI loop has ended.", _loopException);
            }
        }

        /// <summary>
        /// Makes the calling thread the UI thread: a fresh main looper, and awaits that come back
        /// to it through the looper.
        /// </summary>
        static void PrepareUiThread()
        {
            Looper.PrepareMainLooper();
            _looper = Looper.MainLooper;
            _loopException = null;
            _loopEnded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(_looper));
        }

        static void Launch(bool tablet)
        {
            IsTablet = tablet;
            Xamarin.Essentials.DeviceDisplay.SetMainDisplayInfo(tablet
                ? new Xamarin.Essentials.DisplayInfo(1600, 2560, 2.0)
                : new Xamarin.Essentials.DisplayInfo(1080, 1920, 2.625));
            lock (_lock)
            {
                _pendingDialogs.Clear();
                _shownPages.Clear();
            }
            CurrentPage = null;

            var activity = (Activity)Activator.CreateInstance(FindLauncherActivity());
            _activity = activity;
            activity.PerformCreate(null);
            activity.PerformStart();
            activity.PerformResume();
            _resumed = true;
        }

        static void PauseAndStop()
        {
            if (_resumed && _activity != null)
            {
                _resumed = false;
                _activity.PerformPause();
                _activity.PerformStop();
            }
        }

        /// <summary>
        /// Runs the UI loop; when it ends without a crash, the activity is paused and stopped (and
        /// destroyed when it finished).
        /// </summary>
        static void RunLoop()
        {
            if (_stopRequested)
            {
                RequestStop();
            }
            try
            {
                _looper.Loop();
                PauseAndStop();
                if (_activity != null && _activity.IsFinishing)
                {
                    _activity.PerformDestroy();
                }
            }
            catch (Exception e)
            {
                _loopException = e;
                Console.Error.WriteLine("FATAL EXCEPTION: main" + Environment.NewLine + e);
            }
            Cleanup();
        }

        static void Cleanup()
        {
            try
            {
                (_activity as FormsAppCompatActivity)?.ReleasePlatform();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Host: closing the app's pages failed: " + e);
            }
            lock (_lock)
            {
                _pendingDialogs.Clear();
            }
            _resumed = false;
            _stopRequested = false;
            _activity = null;
            _looper = null;
            _loopEnded.TrySetResult(true);
        }

        /// <summary>
        /// The class the app's manifest names as its launcher: marked [Activity(MainLauncher =
        /// true)], in an assembly built against this one, among the loaded assemblies and those
        /// installed beside the program.
        /// </summary>
        static Type FindLauncherActivity()
        {
            var android = typeof(Activity).Assembly.GetName().Name;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToList();
            foreach (var path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                if (assemblies.Any(a => string.Equals(a.Location, path, StringComparison.Ordinal)) || !ReferencesAssembly(path, android))
                {
                    continue;
                }
                assemblies.Add(Assembly.Load(AssemblyName.GetAssemblyName(path)));
            }
            foreach (var assembly in assemblies.Distinct().Where(a => a.GetReferencedAssemblies().Any(r => r.Name == android)))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                var launcher = types.FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract
                    && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                if (launcher != null)
                {
                    return launcher;
                }
            }
            throw new InvalidOperationException("No app is installed: no assembly has an [Activity(MainLauncher = true)] class.");
        }

        /// <summary>
        /// Reads the file's assembly references without loading it; false for a file that is no
        /// .NET assembly.
        /// </summary>
        static bool ReferencesAssembly(string path, string name)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                using (var peReader = new PEReader(stream))
                {
                    if (!peReader.HasMetadata)
                    {
                        return false;
                    }
                    var reader = peReader.GetMetadataReader();
                    return reader.AssemblyReferences.Any(handle => reader.GetString(reader.GetAssemblyReference(handle).Name) == name);
                }
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The UI thread's synchronization context: work posted to it runs on the main looper.
    /// </summary>
    internal sealed class LooperSynchronizationContext : SynchronizationContext
    {
        readonly Looper _looper;

        public LooperSynchronizationContext(Looper looper)
        {
            _looper = looper;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _looper.Post(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (_looper.IsCurrentThread)
            {
                d(state);
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                var posted = _looper.Post(() =>
                {
                    try
                    {
                        d(state);
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                if (!posted)
                {
                    throw new InvalidOperationException("The UI loop has ended.");
                }
                done.Wait();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            return new LooperSynchronizationContext(_looper);
        }
    }
}
