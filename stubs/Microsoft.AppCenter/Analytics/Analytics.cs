// Stand-in for Microsoft.AppCenter.Analytics: tracked events written to the log and kept for the host and tests.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter.Analytics
{
    public class TrackedEvent
    {
        public TrackedEvent(string name, IReadOnlyDictionary<string, string> properties)
        {
            Name = name;
            Properties = properties;
        }

        public string Name { get; }

        public IReadOnlyDictionary<string, string> Properties { get; }
    }

    public static class Analytics
    {
        private static readonly List<TrackedEvent> _trackedEvents = new List<TrackedEvent>();

        /// <summary>
        /// The events tracked so far, oldest first.
        /// </summary>
        public static IReadOnlyList<TrackedEvent> TrackedEvents
        {
            get
            {
                lock (_trackedEvents)
                {
                    return _trackedEvents.ToArray();
                }
            }
        }

        /// <summary>
        /// Kept here even before AppCenter.Start and untrimmed, unlike the SDK, which drops events
        /// until Analytics starts and truncates overlong names and properties.
        /// </summary>
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            var copy = properties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties);
            lock (_trackedEvents)
            {
                _trackedEvents.Add(new TrackedEvent(name, copy));
            }
            Console.WriteLine("AppCenter TrackEvent: " + name + " " + AppCenter.Format(copy));
        }
    }
}
