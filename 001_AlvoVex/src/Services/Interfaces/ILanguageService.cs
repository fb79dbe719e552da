/*
 * Exposes whether language change is visible and lets a language be chosen.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace AlvoVex.Services.Interfaces
{
    public interface ILanguageService
    {
        bool IsChangeLanguageVisible { get; }
        Task ChooseLanguage();
    }
}
