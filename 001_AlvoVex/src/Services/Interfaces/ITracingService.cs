/*
 * Records TraceEntry values. AppendTraceEntries works on a caller's string dictionary, and
 * GetTracesString returns the traces as a single string.
 */
using System.Collections.Generic;
using AlvoVex.Infrastructure;

namespace AlvoVex.Services.Interfaces
{
    public interface ITracingService
    {
        void AddEntry(TraceEntry traceEntry);
        void AppendTraceEntries(Dictionary<string, string> propertiesDictionary);
        string GetTracesString();
    }
}
