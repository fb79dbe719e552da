/*
 * Shows a short toast message and cancels the current one.
 */
namespace AlvoVex.Services.Interfaces
{
    public interface IToastService
    {
        void ShowShortToast(string message);
        void Cancel();
    }
}
