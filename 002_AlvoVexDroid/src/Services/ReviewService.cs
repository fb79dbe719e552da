/*
 * Asks Google Play's in-app review API to show a review prompt. RequestReview starts the request
 * flow. Once that task succeeds, OnCompleteListener takes the ReviewInfo result and launches the
 * review flow on the current activity. A real IReviewManager or a FakeReviewManager drives the
 * launch, depending on which constructor built the listener. Failed requests and exceptions during
 * launch end quietly, so callers learn nothing about whether a prompt appeared.
 */
using AlvoVex.Services.Interfaces;
using Com.Google.Android.Play.Core.Review;
using Com.Google.Android.Play.Core.Tasks;
using Java.Lang;
using Plugin.CurrentActivity;
using System;
using Com.Google.Android.Play.Core.Review.Testing;

namespace AlvoVex.Droid.Services
{
    class ReviewService : IReviewService
    {
        public void RequestReview()
        {
            IReviewManager manager = ReviewManagerFactory.Create(MainActivity.Context);

            Task task = manager.RequestReviewFlow();
            // The listener keeps this manager, so the launch in LaunchReview goes through the same
            // instance that made the request.
            task.AddOnCompleteListener(new OnCompleteListener(manager));
        }

        public class OnCompleteListener : Java.Lang.Object, IOnCompleteListener
        {
            FakeReviewManager _fakeReviewManager;
            IReviewManager _reviewManager;
            bool _usesFakeManager;

            public void OnComplete(Task p0)
            {
                // An unsuccessful request ends here with no prompt and nothing reported.
                if (!p0.IsSuccessful)
                {
                    return;
                }
                try
                {
                    LaunchReview(p0);
                }
                catch (System.Exception)
                {
                    return;
                }
            }

            void LaunchReview(Task p0)
            {
                // GetResult with the ReviewInfo class returns what the request produced, which is
                // then cast to ReviewInfo for the launch.
                Java.Lang.Object result = p0.GetResult(Java.Lang.Class.FromType(typeof(ReviewInfo)));

                if (_usesFakeManager)
                {
                    Task task = _fakeReviewManager.LaunchReviewFlow(CrossCurrentActivity.Current.Activity, (ReviewInfo)result);
                    task.AddOnCompleteListener(new OnCompleteReviewListener());
                }
                else
                {
                    Task task = _reviewManager.LaunchReviewFlow(CrossCurrentActivity.Current.Activity, (ReviewInfo)result);
                    task.AddOnCompleteListener(new OnCompleteReviewListener());
                }
            }

            public OnCompleteListener(FakeReviewManager fakeReviewManager)
            {
                _fakeReviewManager = fakeReviewManager;
                _usesFakeManager = true;
            }

            public OnCompleteListener(IReviewManager reviewManager)
            {
                _reviewManager = reviewManager;
            }
        }
        public class OnCompleteReviewListener : Java.Lang.Object, IOnCompleteListener
        {
            public void OnComplete(Task p0)
            {}
        }
    }
}
