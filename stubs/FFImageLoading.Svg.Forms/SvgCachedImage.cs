// Stand-in for FFImageLoading.Svg.Forms SvgCachedImage: a CachedImage whose sources are SVG files (Source may be set from a string).
using FFImageLoading.Forms;

namespace FFImageLoading.Svg.Forms
{
    public class SvgCachedImage : CachedImage
    {
    }
}
