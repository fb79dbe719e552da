/*
 * Requests a review prompt through one call that returns no result.
 */
namespace AlvoVex.Services.Interfaces
{
    public interface IReviewService
    {
        void RequestReview();
    }
}
