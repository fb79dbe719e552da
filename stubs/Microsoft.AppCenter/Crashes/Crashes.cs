// Stand-in for Microsoft.AppCenter.Crashes: tracked errors and their attachments written to the log and kept for the host and tests.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter.Crashes
{
    public class ErrorAttachmentLog
    {
        private ErrorAttachmentLog(string text, string fileName)
        {
            Text = text;
            FileName = fileName;
        }

        public string Text { get; }

        public string FileName { get; }

        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName) => new ErrorAttachmentLog(text, fileName);
    }

    /// <summary>
    /// A crash report as handed to GetErrorAttachments.
    /// </summary>
    public class ErrorReport
    {
        public ErrorReport(DateTimeOffset appErrorTime)
        {
            AppErrorTime = appErrorTime;
        }

        public DateTimeOffset AppErrorTime { get; }
    }

    public class TrackedError
    {
        public TrackedError(Exception exception, IReadOnlyDictionary<string, string> properties, IReadOnlyList<ErrorAttachmentLog> attachments)
        {
            Exception = exception;
            Properties = properties;
            Attachments = attachments;
        }

        public Exception Exception { get; }

        public IReadOnlyDictionary<string, string> Properties { get; }

        public IReadOnlyList<ErrorAttachmentLog> Attachments { get; }
    }

    public static class Crashes
    {
        private static readonly List<TrackedError> _trackedErrors = new List<TrackedError>();

        /// <summary>
        /// Attachments for crash reports; errors tracked with TrackError carry only their own.
        /// </summary>
        public static Func<ErrorReport, IEnumerable<ErrorAttachmentLog>> GetErrorAttachments { get; set; }

        /// <summary>
        /// The errors tracked so far, oldest first.
        /// </summary>
        public static IReadOnlyList<TrackedError> TrackedErrors
        {
            get
            {
                lock (_trackedErrors)
                {
                    return _trackedErrors.ToArray();
                }
            }
        }

        /// <summary>
        /// TrackError only keeps the error in the TrackedErrors list and writes one console line.
        /// App Center's own TrackError sends the error to the App Center service, and nothing here
        /// is queued or uploaded.
        /// </summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            var copy = properties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties);
            var attachmentList = (attachments ?? Array.Empty<ErrorAttachmentLog>()).Where(attachment => attachment != null).ToArray();
            lock (_trackedErrors)
            {
                _trackedErrors.Add(new TrackedError(exception, copy, attachmentList));
            }
            Console.WriteLine("AppCenter TrackError: " + exception?.GetType().FullName + ": " + AppCenter.OneLine(exception?.Message) +
                              " " + AppCenter.Format(copy) +
                              " attachments: [" + string.Join(", ", attachmentList.Select(attachment => attachment.FileName + ": " + AppCenter.OneLine(attachment.Text))) + "]");
        }
    }
}
