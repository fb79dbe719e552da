/*
 * Builds a loading overlay in its constructor: a layout that fills its parent with a translucent
 * dark backdrop, holding a centred stack with a running activity indicator.
 */
using Xamarin.Forms;

namespace AlvoVex.Controls
{
    public class LoaderStackLayout : StackLayout
    {
        public LoaderStackLayout()
        {
            VerticalOptions = LayoutOptions.FillAndExpand;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            // The colour is ARGB: alpha 0x66 is 102 of 255, about 40% opaque black, so content
            // behind stays faintly visible.
            BackgroundColor = Color.FromHex("#66000000");
            var layout = new StackLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 20,
            };

            // The indicator runs from creation. It needs the "OceanGreen" resource to exist, and
            // it is scaled 2 on every platform except Android, where it is scaled 1.
            var activityIndicator = new ActivityIndicator
            {
                IsRunning = true,
                Color = (Color)Application.Current.Resources["OceanGreen"],
                Scale = Device.RuntimePlatform == "Android" ? 1 : 2,
                Visual = VisualMarker.Material,
            };

            layout.Children.Add(activityIndicator);
            Children.Add(layout);
        }
    }
}
