/*
 * Reports an exception with optional CrashProperty-keyed context values and any number of App
 * Center error attachments.
 */
using System;
using System.Collections.Generic;
using Microsoft.AppCenter.Crashes;
using AlvoVex.Models.Infrastructure;

namespace AlvoVex.Services.Interfaces
{
    public interface IErrorTrackerService
    {
        void TrackError(Exception exception, IDictionary<CrashProperty, object> properties = null, params ErrorAttachmentLog[] attachments);
    }
}
