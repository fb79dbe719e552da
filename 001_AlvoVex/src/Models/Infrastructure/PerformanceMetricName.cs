/*
 * Metric names recorded on a performance trace through PutMetric, either with a numeric value or
 * without one.
 */
namespace AlvoVex.Models.Infrastructure
{
    public enum PerformanceMetricName
    {
        GetMobileViewerResponse,
        GetMobileViewerModel,
        DocumentLoad,
        SpineItemDocumentLoad,
        FirstDocumentRequest,
        GetOfflineContent,
        OfflineSessionResponse,
        OfflineSessionUrls,
        BookContentDownloaded,
        BookContentUrlsCount
    }
}
