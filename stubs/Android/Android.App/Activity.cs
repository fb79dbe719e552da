// Stand-in for Android.App.Activity and the [Activity] attribute (Mono.Android): a screen whose lifecycle the launcher drives as the system does.
using System;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public string Icon { get; set; }

        public string Theme { get; set; }

        public bool MainLauncher { get; set; }

        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }

        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
    }

    /// <summary>
    /// The system (the launcher) calls the Perform* steps; each runs the matching On* callback.
    /// Finishing the activity ends the main loop, after which the launcher runs the pause, stop and
    /// destroy steps.
    /// </summary>
    public class Activity : ContextWrapper
    {
        LayoutInflater _layoutInflater;

        public Activity() : base(Application.Context)
        {
        }

        public bool IsFinishing { get; private set; }

        public LayoutInflater LayoutInflater => _layoutInflater ??= new LayoutInflater(this);

        /// <summary>
        /// Checks that the id names one of the app's styles, as Android does when it applies the
        /// theme.
        /// </summary>
        public virtual void SetTheme(int resid)
        {
            Resources.GetEntryName(resid, "style");
        }

        public void PerformCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        public void PerformStart()
        {
            OnStart();
        }

        public void PerformResume()
        {
            OnResume();
        }

        public void PerformPause()
        {
            OnPause();
        }

        public void PerformStop()
        {
            OnStop();
        }

        public void PerformDestroy()
        {
            OnDestroy();
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        /// <summary>
        /// Back with nothing else to take it leaves the screen.
        /// </summary>
        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual void Finish()
        {
            if (!IsFinishing)
            {
                IsFinishing = true;
                Android.Util.Log.Info("ActivityManager", $"Finishing {GetType().Name}");
                Looper.MainLooper.Quit();
            }
        }
    }
}

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : Android.App.Activity
    {
        FragmentManager _supportFragmentManager;

        public FragmentManager SupportFragmentManager => _supportFragmentManager ??= new FragmentManager(this);
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
    {
    }
}
