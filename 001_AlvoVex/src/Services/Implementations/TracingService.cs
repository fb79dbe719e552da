/*
 * Keeps the ten most recent trace entries in memory with UTC timestamps. It also persists them as
 * text in preferences, so the last saved trail can still be read later. All methods lock one
 * static object, so instances are serialized against each other even though each keeps its own
 * list.
 */
using AlvoVex.Infrastructure;
using AlvoVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;

namespace AlvoVex.Services.Implementations
{
	public class TracingService : ITracingService
	{
        private const int CAPACITY = 10;

        private readonly List<(TraceEntry entry, DateTime timestamp)> traceItems = new List<(TraceEntry entry, DateTime timestamp)>();

        public void AddEntry(TraceEntry traceEntry)
        {
            lock (TracingService.syncRoot)
            {
                // Works as a fixed-size window: with 10 entries stored, the oldest is dropped
                // before the 11th is added.
                if (this.traceItems.Count == TracingService.CAPACITY)
                {
                    this.traceItems.RemoveAt(index: 0);
                }

                this.traceItems.Add((traceEntry, DateTime.UtcNow));

                Console.WriteLine(traceEntry.ToString());
                // Rewrites the whole trail to preferences on each add. GetTraceString takes the
                // same lock again, which C# allows on the same thread.
                DependencyService.Resolve<IPreferences>().Set(PreferencesConstants.TraceKey, this.GetTraceString());
            }
        }

        /// <summary>
        /// Adds keys "Step 1" to "Step N", oldest first. Dictionary.Add throws if the dictionary
        /// already has one of these keys.
        /// </summary>
        public void AppendTraceEntries(Dictionary<string, string> propertiesDictionary)
        {
            lock (TracingService.syncRoot)
            {
                for (var index = 0; index < this.traceItems.Count; index++)
                {
                    var stepIdentifierKey = $"Step {index + 1}";
                    var valueString = $"{this.traceItems[index].timestamp:o} : {this.traceItems[index].entry}";

                    propertiesDictionary.Add(stepIdentifierKey, valueString);
                }
            }
        }

        /// <summary>
        /// Reads the persisted text rather than the in-memory list, returning an empty string if
        /// nothing was saved.
        /// </summary>
        public string GetTracesString()
        {
            return DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.TraceKey, string.Empty);
        }

        private string GetTraceString()
        {
            var traceString = string.Empty;

            lock (TracingService.syncRoot)
            {
                for (var index = 0; index < this.traceItems.Count; index++)
                {
                    var valueString = $"{this.traceItems[index].timestamp:o} : {this.traceItems[index].entry}";

                    traceString += valueString + Environment.NewLine;
                }
            }

            return traceString;
        }

        private static object syncRoot = new object();
    }
}
