// Stand-in for the Android halves of Rg.Plugins.Popup (Popup) and FFImageLoading.Forms (CachedImageRenderer): their platform set-up and the back button for popups.
using System;
using Android.Content;
using Android.OS;
using Rg.Plugins.Popup.Services;

namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Popups are shown by the activity's platform as they are pushed; nothing else to set up.
        /// </summary>
        public static void Init(Context context, Bundle bundle)
        {
            IsInitialized = true;
        }

        /// <summary>
        /// Back goes to the top popup when one is open; otherwise the handler takes it.
        /// </summary>
        public static bool SendBackPressed(Action backPressedHandler = null)
        {
            if (PopupNavigation.Instance.SendBackPressed())
            {
                return true;
            }
            backPressedHandler?.Invoke();
            return false;
        }
    }
}

namespace FFImageLoading.Forms.Platform
{
    public static class CachedImageRenderer
    {
        public static void Init(bool? enableFastRenderer)
        {
        }

        public static void InitImageViewHandler()
        {
        }
    }
}
