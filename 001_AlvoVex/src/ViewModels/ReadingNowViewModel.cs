/*
 * Adds nothing to BaseViewModel; its only member is a constructor that passes the navigation
 * object to the base class.
 */
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Models.RealmModels;
using AlvoVex.Resources;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;
using AlvoVex.Views;
using Realms;
using Xamarin.Forms;

namespace AlvoVex.ViewModels
{
    public class ReadingNowViewModel : BaseViewModel
    {
        public ReadingNowViewModel(INavigation navigation) : base(navigation)
        { }
    }
}
