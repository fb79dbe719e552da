/*
 * Starts a named performance trace and returns it for recording metrics.
 */
using System.Runtime.InteropServices.ComTypes;
using AlvoVex.Models.Infrastructure;

namespace AlvoVex.Services.Interfaces
{
    public interface IPerformanceMonitoringService
    {
        IPerformanceTrace StartTrace(PerformanceTraceName traceName);
    }
}
