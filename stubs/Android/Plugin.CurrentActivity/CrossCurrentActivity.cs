// Stand-in for Plugin.CurrentActivity (Plugin.CurrentActivity): the activity on screen and the application context.
using Android.App;
using Android.Content;
using Android.OS;

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }

        Context AppContext { get; }

        void Init(Activity activity, Bundle bundle);
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivityImplementation();

        sealed class CurrentActivityImplementation : ICurrentActivity
        {
            readonly object _lock = new object();
            Activity _activity;

            public Activity Activity
            {
                get
                {
                    lock (_lock)
                    {
                        return _activity;
                    }
                }
                set
                {
                    lock (_lock)
                    {
                        _activity = value;
                    }
                }
            }

            public Context AppContext => Application.Context;

            /// <summary>
            /// Init only stores the activity in this stub; the plugin also registers lifecycle
            /// callbacks so that Activity follows each activity that resumes.
            /// </summary>
            public void Init(Activity activity, Bundle bundle)
            {
                Activity = activity;
            }
        }
    }
}
