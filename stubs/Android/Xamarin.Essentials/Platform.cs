// Stand-in for Xamarin.Essentials Platform (Android part): the application context, which lives with the Android stand-in.
using Android.Content;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Context AppContext => Android.App.Application.Context;
    }
}
