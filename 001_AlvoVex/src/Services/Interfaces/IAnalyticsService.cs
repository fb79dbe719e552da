/*
 * Logs analytics events either bare, with one named parameter, or with a parameter dictionary. It
 * also sets the user identity, user properties and the current screen. InitUserProperties takes an
 * optional email that defaults to null.
 */
using System.Collections.Generic;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Services.Implementations;

namespace AlvoVex.Services.Interfaces
{
    public interface IAnalyticsService
    {
        void LogEvent(AnalyticsEvent eventId);
        void LogEvent(AnalyticsEvent eventId, string paramName, string value);
        void LogEvent(AnalyticsEvent eventId, IDictionary<string, string> parameters);
        void SetUserId(string userId, string email);
        void SetUserProperty(string name, string value);
        void SetCurrentScreen(string screenName, string screenClassOverride);
        void InitUserProperties(string email = null);
    }
}
