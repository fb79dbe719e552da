// Stand-in for Xamarin.Essentials DeviceDisplay: the main screen's size, a phone's unless the host sets another.
namespace Xamarin.Essentials
{
    public enum DisplayOrientation
    {
        Portrait,
        Landscape
    }

    /// <summary>
    /// Width and Height in pixels; a square screen counts as landscape.
    /// </summary>
    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        public double Width { get; }

        public double Height { get; }

        public double Density { get; }

        public DisplayOrientation Orientation => Width < Height ? DisplayOrientation.Portrait : DisplayOrientation.Landscape;
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// A 1080 x 1920 portrait phone screen at density 2.625 until the host sets another.
        /// </summary>
        public static DisplayInfo MainDisplayInfo { get; private set; } = new DisplayInfo(1080, 1920, 2.625);

        /// <summary>
        /// Called by the host for the device it plays, e.g. a tablet's screen.
        /// </summary>
        public static void SetMainDisplayInfo(DisplayInfo displayInfo)
        {
            MainDisplayInfo = displayInfo;
        }
    }
}
