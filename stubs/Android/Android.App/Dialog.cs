// Stand-in for Android.App.Dialog (Mono.Android): a window shown over the activity; showing and dismissing it are recorded and logged.
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    /// <summary>
    /// Show() lays the content out, adds the dialog to Showing and writes "Dialog: shown ..." with
    /// the texts on it to the log; Dismiss() takes it off again.
    /// </summary>
    public class Dialog : Java.Lang.Object
    {
        static readonly List<Dialog> _showing = new List<Dialog>();

        public Dialog(Context context)
        {
            Context = context;
            Window = new Window(context);
        }

        /// <summary>
        /// The dialogs on screen, oldest first.
        /// </summary>
        public static IReadOnlyList<Dialog> Showing
        {
            get
            {
                lock (_showing)
                {
                    return _showing.ToArray();
                }
            }
        }

        public Context Context { get; }

        public Window Window { get; }

        public bool IsShowing { get; private set; }

        public bool Cancelable { get; private set; } = true;

        public bool RequestWindowFeature(int featureId)
        {
            return Window.RequestFeature(featureId);
        }

        public void SetCancelable(bool flag)
        {
            Cancelable = flag;
        }

        public virtual void SetContentView(View view)
        {
            Window.SetContentView(view);
            if (IsShowing)
            {
                Window.LayOut();
            }
        }

        public View FindViewById(int id)
        {
            return Window.DecorView.FindViewById(id);
        }

        public void Show()
        {
            if (IsShowing)
            {
                return;
            }
            IsShowing = true;
            lock (_showing)
            {
                _showing.Add(this);
            }
            Window.LayOut();
            Android.Util.Log.Info("Dialog", $"shown {Describe()}");
        }

        public void Dismiss()
        {
            if (!IsShowing)
            {
                return;
            }
            IsShowing = false;
            lock (_showing)
            {
                _showing.Remove(this);
            }
            Android.Util.Log.Info("Dialog", $"dismissed {Describe()}");
        }

        /// <summary>
        /// The dialog's kind, the content's description and the texts a person sees on it.
        /// </summary>
        string Describe()
        {
            var views = new List<View>();
            Collect(Window.DecorView, views);
            var description = views.Select(v => v.ContentDescription).FirstOrDefault(d => !string.IsNullOrEmpty(d));
            var texts = views.OfType<TextView>().Select(t => t.Text).Where(t => !string.IsNullOrEmpty(t));
            var text = string.Join(" | ", texts);
            return GetType().Name + (description != null ? $" [{description}]" : string.Empty) + (text.Length > 0 ? ": " + text : string.Empty);
        }

        static void Collect(View view, List<View> views)
        {
            views.Add(view);
            if (view is ViewGroup group)
            {
                for (var i = 0; i < group.ChildCount; i++)
                {
                    Collect(group.GetChildAt(i), views);
                }
            }
        }
    }
}
