// Stand-in for Rg.Plugins.Popup PopupPage: a ContentPage shown above the app's pages through PopupNavigation.
using System.Linq;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
            BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

        public static readonly BindableProperty AnimationProperty =
            BindableProperty.Create(nameof(Animation), typeof(ScaleAnimation), typeof(PopupPage));

        public PopupPage()
        {
            // The page behind a popup is dimmed.
            BackgroundColor = Color.FromRgba(0, 0, 0, 0.5);
        }

        public bool CloseWhenBackgroundIsClicked
        {
            get => (bool)GetValue(CloseWhenBackgroundIsClickedProperty);
            set => SetValue(CloseWhenBackgroundIsClickedProperty, value);
        }

        public ScaleAnimation Animation
        {
            get => (ScaleAnimation)GetValue(AnimationProperty);
            set => SetValue(AnimationProperty, value);
        }

        // The page's own background colour while an animation fades it; null when none runs.
        internal Color? RestingBackgroundColor { get; set; }

        /// <summary>
        /// A tap outside the popup's content: closes the popup when CloseWhenBackgroundIsClicked
        /// is set and it is on the popup stack. Returns whether it closes.
        /// </summary>
        public bool SendBackgroundClick()
        {
            if (!CloseWhenBackgroundIsClicked || !PopupNavigation.Instance.PopupStack.Contains(this))
                return false;

            PopupNavigation.Instance.RemovePageAsync(this);
            return true;
        }

        /// <summary>
        /// Returning false lets the back press close the popup; true keeps it open.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return false;
        }
    }
}
