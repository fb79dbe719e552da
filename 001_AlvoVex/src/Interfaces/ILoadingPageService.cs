/*
 * Shows and hides a loading page supplied through InitLoadingPage.
 */
using Xamarin.Forms;

namespace AlvoVex.Interfaces
{
    public interface ILoadingPageService
    {
        void InitLoadingPage(ContentPage loadingPage);
        void ShowLoading();
        void HideLoading();
    }
}
