/*
 * Names of the traces that StartTrace can begin.
 */
namespace AlvoVex.Models.Infrastructure
{
    public enum PerformanceTraceName
    {
        BookOpenOnline,
        BookOpenOffline,
        BookDownload
    }
}
