/*
 * Read-only action sheet entry: a title, its text color, and an optional icon name that defaults
 * to null.
 */
using Xamarin.Forms;

namespace AlvoVex.Models.Infrastructure
{
    public class ActionSheetModel
    {
        public string Title { get; }
        public Color TextColor { get; }
        public string IconName { get; }

        public ActionSheetModel(string title, Color textColor, string iconName = null)
        {
            Title = title;
            TextColor = textColor;
            IconName = iconName;
        }
    }
}
