/*
 * Wraps Firebase Performance traces behind IPerformanceTrace, naming traces and metrics after
 * their enum members through Enum.GetName.
 */
using Firebase.Perf;
using Firebase.Perf.Metrics;
using System;
using System.Diagnostics;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Services.Interfaces;

namespace AlvoVex.Droid.Services
{
    public class PerformanceMonitoringService : IPerformanceMonitoringService
    {
        public class Trace : IPerformanceTrace
        {
            readonly Firebase.Perf.Metrics.Trace _trace;
            readonly Stopwatch _stopwatch;

            public Trace(Firebase.Perf.Metrics.Trace trace)
            {
                _trace = trace;
                // The stopwatch starts right after FirebasePerformance.StartTrace in StartTrace,
                // so its reading approximates how long the trace has run.
                _stopwatch = Stopwatch.StartNew();
            }

            public void Stop()
            {
                _trace.Stop();
            }

            public void PutMetric(PerformanceMetricName metricName, long value)
            {
                _trace.PutMetric(Enum.GetName(typeof(PerformanceMetricName), metricName), value);
            }

            public void PutMetric(PerformanceMetricName metricName)
            {
                // Records the milliseconds since this wrapper was built; a metric put 250 ms after
                // StartTrace stores 250.
                PutMetric(metricName, _stopwatch.ElapsedMilliseconds);
            }
        }

        public IPerformanceTrace StartTrace(PerformanceTraceName traceName)
        {
            var trace = FirebasePerformance.StartTrace(Enum.GetName(typeof(PerformanceTraceName), traceName));
            return new Trace(trace);
        }
    }
}
