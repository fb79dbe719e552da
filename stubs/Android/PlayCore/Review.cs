// Stand-in for Play Core in-app review (Xamarin.Google.Android.Play.Core): the Play Store's review flow; what it receives is written to the log.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Com.Google.Android.Play.Core.Tasks;

namespace Com.Google.Android.Play.Core.Tasks
{
    public interface IOnCompleteListener
    {
        void OnComplete(Task p0);
    }

    /// <summary>
    /// A result that comes later. Its listeners run on the main looper once it completes.
    /// </summary>
    public class Task : Java.Lang.Object
    {
        readonly List<IOnCompleteListener> _listeners = new List<IOnCompleteListener>();
        Java.Lang.Object _result;

        public bool IsComplete { get; private set; }

        public bool IsSuccessful { get; private set; }

        public Exception Exception { get; private set; }

        public Task AddOnCompleteListener(IOnCompleteListener listener)
        {
            lock (_listeners)
            {
                if (!IsComplete)
                {
                    _listeners.Add(listener);
                    return this;
                }
            }
            Looper.MainLooper.Post(() => listener.OnComplete(this));
            return this;
        }

        /// <summary>
        /// The result; throws the failure when it is of the given type, else a
        /// RuntimeExecutionException, and IllegalStateException while not complete.
        /// </summary>
        public Java.Lang.Object GetResult(Java.Lang.Class exceptionType)
        {
            lock (_listeners)
            {
                if (!IsComplete)
                {
                    throw new Java.Lang.IllegalStateException("Task is not yet complete");
                }
            }
            if (!IsSuccessful)
            {
                if (exceptionType.Type.IsInstanceOfType(Exception))
                {
                    throw Exception;
                }
                throw new RuntimeExecutionException(Exception);
            }
            return _result;
        }

        internal void SetResult(Java.Lang.Object result)
        {
            Complete(true, result, null);
        }

        void Complete(bool successful, Java.Lang.Object result, Exception exception)
        {
            IOnCompleteListener[] listeners;
            lock (_listeners)
            {
                IsComplete = true;
                IsSuccessful = successful;
                _result = result;
                Exception = exception;
                listeners = _listeners.ToArray();
                _listeners.Clear();
            }
            foreach (var listener in listeners)
            {
                Looper.MainLooper.Post(() => listener.OnComplete(this));
            }
        }
    }

    public class RuntimeExecutionException : Java.Lang.RuntimeException
    {
        public RuntimeExecutionException(Exception cause) : base(cause?.Message)
        {
        }
    }
}

namespace Com.Google.Android.Play.Core.Review
{
    public sealed class ReviewInfo : Java.Lang.Object
    {
        internal ReviewInfo()
        {
        }
    }

    public interface IReviewManager
    {
        Task RequestReviewFlow();

        Task LaunchReviewFlow(Activity activity, ReviewInfo reviewInfo);
    }

    public static class ReviewManagerFactory
    {
        public static IReviewManager Create(Context context)
        {
            return new PlayStoreReviewManager("ReviewManager");
        }
    }

    /// <summary>
    /// The Play Store's side: a request gives a ReviewInfo, and launching with it shows the
    /// review flow (written to the log) and completes.
    /// </summary>
    internal sealed class PlayStoreReviewManager : IReviewManager
    {
        readonly string _tag;

        internal PlayStoreReviewManager(string tag)
        {
            _tag = tag;
        }

        public Task RequestReviewFlow()
        {
            Log.Info(_tag, "requestReviewFlow");
            var task = new Task();
            Looper.MainLooper.Post(() => task.SetResult(new ReviewInfo()));
            return task;
        }

        public Task LaunchReviewFlow(Activity activity, ReviewInfo reviewInfo)
        {
            if (reviewInfo == null)
            {
                throw new ArgumentNullException(nameof(reviewInfo));
            }
            Log.Info(_tag, $"review flow launched from {activity?.GetType().Name}");
            var task = new Task();
            Looper.MainLooper.Post(() => task.SetResult(null));
            return task;
        }
    }
}

namespace Com.Google.Android.Play.Core.Review.Testing
{
    /// <summary>
    /// The test double Play Core ships: the flow completes at once, showing nothing but the log
    /// line.
    /// </summary>
    public sealed class FakeReviewManager : Java.Lang.Object, IReviewManager
    {
        readonly PlayStoreReviewManager _flow = new PlayStoreReviewManager("FakeReviewManager");

        public FakeReviewManager(Context context)
        {
        }

        public Task RequestReviewFlow()
        {
            return _flow.RequestReviewFlow();
        }

        public Task LaunchReviewFlow(Activity activity, ReviewInfo reviewInfo)
        {
            return _flow.LaunchReviewFlow(activity, reviewInfo);
        }
    }
}
