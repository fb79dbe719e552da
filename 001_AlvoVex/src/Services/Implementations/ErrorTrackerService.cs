/*
 * Reports handled exceptions to App Center Crashes, turning typed crash properties into strings
 * and passing them to the tracing service before the report is sent.
 */
using Microsoft.AppCenter.Crashes;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlvoVex.Services.Implementations
{
    public class ErrorTrackerService : IErrorTrackerService
    {
        #region Properties
        ITracingService _tracingService;
        #endregion

        public ErrorTrackerService(ITracingService tracingService)
        {
            _tracingService = tracingService ?? throw new ArgumentNullException(nameof(tracingService));
        }

        public void TrackError(Exception exception, IDictionary<CrashProperty, object?>? properties = null, params Microsoft.AppCenter.Crashes.ErrorAttachmentLog[] attachments)
        {
            // Keys become the CrashProperty enum names; null values stay null.
            var dictionary = properties?.ToDictionary(x => x.Key.ToString(), x => x.Value?.ToString());
            // With no properties an empty dictionary is still made, so the tracing service and
            // Crashes always receive one.
            dictionary ??= new Dictionary<string, string>();
            _tracingService.AppendTraceEntries(dictionary);
            Crashes.TrackError(exception, dictionary, attachments);
        }
    }
}
