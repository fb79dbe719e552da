/*
 * Result codes for a download attempt, with NoError as zero.
 */
namespace AlvoVex.Infrastructure
{
    public enum DownloadError
    {
        NoError = 0,
        OfflineSessionExist = 1,
        Unauthorized = 2, //means 401
        CommonError = 3
    }
}
