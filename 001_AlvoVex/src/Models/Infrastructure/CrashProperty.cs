/*
 * Keys for the property dictionary passed with tracked errors; each key names the context value
 * its entry holds.
 */
namespace AlvoVex.Models.Infrastructure
{
    public enum CrashProperty
    {
        Method,
        Url,
        StatusCode,
        PlatformOwnedBookId,
        Path,
        TraceName,
        BookId,
        ReaderUrl,
        Type,
        NextUrl,
        HeaderName,
        NetworkAccess,
        Key,
        Value,
        EpubId
    }
}
