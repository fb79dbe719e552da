// Stand-in for Rg.Plugins.Popup MoveAnimationOptions: where a popup's content comes in from and goes out to.
namespace Rg.Plugins.Popup.Enums
{
    public enum MoveAnimationOptions
    {
        Center,
        Left,
        Right,
        Top,
        Bottom
    }
}
