// Stand-in for AndroidX.Fragment.App and AndroidX.AppCompat (Xamarin.AndroidX): fragments, dialog fragments and the app bar views.
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;

namespace AndroidX.Fragment.App
{
    /// <summary>
    /// The fragments an activity holds.
    /// </summary>
    public class FragmentManager : Java.Lang.Object
    {
        readonly List<Fragment> _fragments = new List<Fragment>();

        internal FragmentManager(FragmentActivity activity)
        {
            Activity = activity;
        }

        internal FragmentActivity Activity { get; }

        public IList<Fragment> Fragments
        {
            get
            {
                lock (_fragments)
                {
                    return _fragments.ToArray();
                }
            }
        }

        internal void Add(Fragment fragment, string tag)
        {
            fragment.Activity = Activity;
            fragment.Tag = tag;
            lock (_fragments)
            {
                _fragments.Add(fragment);
            }
        }

        internal void Remove(Fragment fragment)
        {
            lock (_fragments)
            {
                _fragments.Remove(fragment);
            }
        }
    }

    public class Fragment : Java.Lang.Object
    {
        public FragmentActivity Activity { get; internal set; }

        public Context Context => Activity;

        public string Tag { get; internal set; }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return null;
        }
    }

    /// <summary>
    /// Show() commits, as Android does, on the main looper: the fragment joins the manager, its
    /// dialog is made and given the fragment's view, and shown.
    /// </summary>
    public class DialogFragment : Fragment
    {
        FragmentManager _manager;

        public Dialog Dialog { get; private set; }

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            return new Dialog(Activity);
        }

        public void Show(FragmentManager manager, string tag)
        {
            Looper.MainLooper.Post(() =>
            {
                _manager = manager;
                manager.Add(this, tag);
                Dialog = OnCreateDialog(null);
                var view = OnCreateView(LayoutInflater.From(Activity), null, null);
                if (view != null)
                {
                    Dialog.SetContentView(view);
                }
                Dialog.Show();
            });
        }

        public void Dismiss()
        {
            Dialog?.Dismiss();
            // The fragment is removed at once. Android's DialogFragment removes it in a
            // transaction committed later, and also removes it when the user closes the dialog,
            // which this stub does not do.
            _manager?.Remove(this);
            _manager = null;
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatDialog : Dialog
    {
        public AppCompatDialog(Context context) : base(context)
        {
        }
    }

    public class AppCompatDialogFragment : AndroidX.Fragment.App.DialogFragment
    {
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            return new AppCompatDialog(Activity);
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : Android.Views.ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }
    }
}
