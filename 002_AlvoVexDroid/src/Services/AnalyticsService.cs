/*
 * Sends app analytics to Firebase Analytics on Android, on top of the shared tracking in
 * BaseAnalyticsService. The three LogEvent overloads all funnel into the dictionary overload. That
 * overload first extends the parameters and hands them to the base tracker, then forwards the
 * event to Firebase under its enum name. Every call fetches the Firebase instance afresh from the
 * current activity's app context.
 */
using System;
using System.Collections.Generic;
using Android.OS;
using Firebase.Analytics;
using Plugin.CurrentActivity;
using AlvoVex.Services.Implementations;

namespace AlvoVex.Droid.Services
{
    public class AnalyticsService : BaseAnalyticsService
    {
        public override void LogEvent(AnalyticsEvent eventId)
        {
            // Passing null lets the dictionary overload decide whether stored parameters still
            // produce a bundle.
            LogEvent(eventId, null);
        }

        public override void LogEvent(AnalyticsEvent eventId, string paramName, string value)
        {
            LogEvent(eventId, new Dictionary<string, string> { { paramName, value } });
        }

        public override void LogEvent(AnalyticsEvent eventId, IDictionary<string, string> parameters)
        {
            // The returned dictionary replaces the argument, so the null check below tests what
            // ExtendWithStoredParameters gives back, not what the caller passed.
            parameters = ExtendWithStoredParameters(parameters);
            BaseTrackEvent(eventId, parameters);

            FirebaseAnalytics firebaseAnalytics = FirebaseAnalytics.GetInstance(CrossCurrentActivity.Current.AppContext);

            if (parameters == null)
            {
                firebaseAnalytics.LogEvent(eventId.ToString(), null);
                return;
            }

            // Each pair becomes a string entry in the Bundle, keyed by the parameter name.
            var bundle = new Bundle();
            foreach (var keyValuePair in parameters)
            {
                bundle.PutString(keyValuePair.Key, keyValuePair.Value);
            }
            firebaseAnalytics.LogEvent(eventId.ToString(), bundle);
        }

        public override void SetUserId(string userId, string email)
        {
            // The base service receives the email, while Firebase receives the separate user id.
            BaseSetUserId(email);

            FirebaseAnalytics firebaseAnalytics = FirebaseAnalytics.GetInstance(CrossCurrentActivity.Current.AppContext);
            firebaseAnalytics.SetUserId(userId);
        }

        public override void SetUserProperty(string name, string value)
        {
            FirebaseAnalytics firebaseAnalytics = FirebaseAnalytics.GetInstance(CrossCurrentActivity.Current.AppContext);
            firebaseAnalytics.SetUserProperty(name, value);
        }

        public override void SetCurrentScreen(string screenName, string screenClassOverride)
        {
            var currentActivity = CrossCurrentActivity.Current.Activity;
            FirebaseAnalytics firebaseAnalytics = FirebaseAnalytics.GetInstance(CrossCurrentActivity.Current.AppContext);

            firebaseAnalytics.SetCurrentScreen(currentActivity, screenName, screenClassOverride);
        }
    }
}
