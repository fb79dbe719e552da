/*
 * A running trace: PutMetric records a metric with or without a value, and Stop ends the trace.
 */
using AlvoVex.Models.Infrastructure;

namespace AlvoVex.Services.Interfaces
{
    public interface IPerformanceTrace
    {
        void Stop();
        void PutMetric(PerformanceMetricName metricName, long value);
        void PutMetric(PerformanceMetricName metricName);
    }
}
