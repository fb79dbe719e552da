// Stand-in for Firebase Analytics and Performance Monitoring (Xamarin.Firebase.*): remote services; what they receive is written to the log.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Util;

namespace Firebase.Analytics
{
    public sealed class FirebaseAnalytics : Java.Lang.Object
    {
        static readonly FirebaseAnalytics _instance = new FirebaseAnalytics();

        FirebaseAnalytics()
        {
        }

        public static FirebaseAnalytics GetInstance(Context context)
        {
            return _instance;
        }

        public void LogEvent(string name, Bundle parameters)
        {
            var values = parameters == null ? string.Empty : " " + string.Join(", ", parameters.KeySet().Select(key => $"{key}={parameters.GetString(key)}"));
            Log.Info("FirebaseAnalytics", $"event {name}{values}");
        }

        public void SetUserId(string id)
        {
            Log.Info("FirebaseAnalytics", $"user id {id}");
        }

        public void SetUserProperty(string name, string value)
        {
            Log.Info("FirebaseAnalytics", $"user property {name}={value}");
        }

        public void SetCurrentScreen(Android.App.Activity activity, string screenName, string screenClassOverride)
        {
            Log.Info("FirebaseAnalytics", $"screen {screenName} ({screenClassOverride ?? activity?.GetType().Name})");
        }
    }
}

namespace Firebase.Perf
{
    public static class FirebasePerformance
    {
        /// <summary>
        /// Creates and starts a trace.
        /// </summary>
        public static Metrics.Trace StartTrace(string traceName)
        {
            var trace = new Metrics.Trace(traceName);
            trace.Start();
            return trace;
        }
    }
}

namespace Firebase.Perf.Metrics
{
    /// <summary>
    /// Times itself from Start to Stop; Stop writes its duration and metrics to the log.
    /// </summary>
    public sealed class Trace : Java.Lang.Object
    {
        readonly Stopwatch _stopwatch = new Stopwatch();
        readonly Dictionary<string, long> _metrics = new Dictionary<string, long>();

        internal Trace(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public void Start()
        {
            // A Start after Stop resumes this stopwatch, so the logged time adds to the earlier
            // run. Firebase refuses to start a trace a second time.
            _stopwatch.Start();
        }

        public void PutMetric(string metricName, long value)
        {
            lock (_metrics)
            {
                _metrics[metricName] = value;
            }
        }

        public void Stop()
        {
            // Stopping a trace that is not running does nothing here, where Firebase logs an
            // error.
            if (!_stopwatch.IsRunning)
            {
                return;
            }
            _stopwatch.Stop();
            string metrics;
            lock (_metrics)
            {
                metrics = string.Join(", ", _metrics.Select(m => $"{m.Key}={m.Value}"));
            }
            Log.Info("FirebasePerformance", $"trace {Name} {_stopwatch.ElapsedMilliseconds} ms{(metrics.Length > 0 ? " " + metrics : string.Empty)}");
        }
    }
}
