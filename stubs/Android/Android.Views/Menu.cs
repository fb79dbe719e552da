// Stand-in for Android.Views.IMenu and IMenuItem (Mono.Android): the items of a navigation bar's menu.
using Android.Graphics.Drawables;

namespace Android.Views
{
    public interface IMenu
    {
        IMenuItem Add(int groupId, int itemId, int order, string title);

        IMenuItem FindItem(int id);

        IMenuItem GetItem(int index);

        int Size();
    }

    public interface IMenuItem
    {
        int ItemId { get; }

        string Title { get; }

        Drawable Icon { get; }

        bool IsEnabled { get; }

        IMenuItem SetEnabled(bool enabled);

        IMenuItem SetIcon(Drawable icon);
    }
}
