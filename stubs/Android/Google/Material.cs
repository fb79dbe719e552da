// Stand-in for Google.Android.Material (Xamarin.Google.Android.Material): the bottom sheet, the bottom navigation bar and the tab bar.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Google.Android.Material.BottomSheet
{
    /// <summary>
    /// Puts its content in a sheet (a FrameLayout with the id design_bottom_sheet) that has a
    /// BottomSheetBehavior.
    /// </summary>
    public class BottomSheetDialog : AndroidX.AppCompat.App.AppCompatDialog
    {
        public BottomSheetDialog(Context context) : base(context)
        {
        }

        public override void SetContentView(View view)
        {
            var sheet = new FrameLayout(Context);
            sheet.Id = Context.Resources.GetIdentifier("design_bottom_sheet", "id", Context.PackageName);
            BottomSheetBehavior.Attach(sheet);
            sheet.AddView(view);
            base.SetContentView(sheet);
        }
    }

    public class BottomSheetDialogFragment : AndroidX.AppCompat.App.AppCompatDialogFragment
    {
        public override global::Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            return new BottomSheetDialog(Activity);
        }
    }

    public class BottomSheetBehavior : Java.Lang.Object
    {
        public const int StateExpanded = 3;
        public const int StateCollapsed = 4;

        static readonly ConditionalWeakTable<View, BottomSheetBehavior> _behaviors = new ConditionalWeakTable<View, BottomSheetBehavior>();

        /// <summary>
        /// A sheet opens collapsed, at its peek height.
        /// </summary>
        public int State { get; set; } = StateCollapsed;

        internal static void Attach(View view)
        {
            _behaviors.Add(view, new BottomSheetBehavior());
        }

        public static BottomSheetBehavior From(View view)
        {
            if (!_behaviors.TryGetValue(view, out var behavior))
            {
                throw new Java.Lang.IllegalArgumentException("The view is not associated with BottomSheetBehavior");
            }
            return behavior;
        }
    }
}

namespace Google.Android.Material.BottomNavigation
{
    /// <summary>
    /// A bar of tabs: its first child is the BottomNavigationMenuView holding one
    /// BottomNavigationItemView per menu item. Tapping an enabled item (PerformClick on its view,
    /// or setting SelectedItemId) asks the listener, and the item becomes the selected one when
    /// the listener answers true.
    /// </summary>
    public class BottomNavigationView : FrameLayout
    {
        readonly BottomNavigationMenuView _menuView;
        IOnNavigationItemSelectedListener _listener;

        public BottomNavigationView(Context context) : base(context)
        {
            _menuView = new BottomNavigationMenuView(context, this);
            AddView(_menuView);
        }

        public IMenu Menu => _menuView.Menu;

        public int SelectedItemId
        {
            get => _menuView.SelectedItemId;
            set
            {
                var item = Menu.FindItem(value);
                if (item != null)
                {
                    Select(item);
                }
            }
        }

        public void SetOnNavigationItemSelectedListener(IOnNavigationItemSelectedListener listener)
        {
            _listener = listener;
        }

        internal void Select(IMenuItem item)
        {
            if (!item.IsEnabled)
            {
                return;
            }
            if (_listener == null || _listener.OnNavigationItemSelected(item))
            {
                _menuView.SelectedItemId = item.ItemId;
            }
        }

        public interface IOnNavigationItemSelectedListener
        {
            bool OnNavigationItemSelected(IMenuItem item);
        }
    }

    public class BottomNavigationMenuView : ViewGroup
    {
        readonly BottomNavigationView _navigationView;

        internal BottomNavigationMenuView(Context context, BottomNavigationView navigationView) : base(context)
        {
            _navigationView = navigationView;
            Menu = new Menu(this);
        }

        internal Menu Menu { get; }

        /// <summary>
        /// The selected item's id: the first item's until another is selected.
        /// </summary>
        public int SelectedItemId { get; internal set; }

        internal void OnItemAdded(IMenuItem item)
        {
            if (ChildCount == 0)
            {
                SelectedItemId = item.ItemId;
            }
            var itemView = new BottomNavigationItemView(Context, item);
            itemView.Click += (sender, e) => _navigationView.Select(item);
            AddView(itemView);
        }
    }

    /// <summary>
    /// One tab: an icon and, in a label group, the small and the large label (both the title).
    /// </summary>
    public class BottomNavigationItemView : FrameLayout
    {
        internal BottomNavigationItemView(Context context, IMenuItem item) : base(context)
        {
            ItemData = item;
            // In this stub the icon view stays empty even after SetIcon, whereas Material shows
            // the item's icon there.
            AddView(new ImageView(context));
            var labelGroup = new FrameLayout(context);
            labelGroup.AddView(new TextView(context) { Text = item.Title });
            labelGroup.AddView(new TextView(context) { Text = item.Title });
            AddView(labelGroup);
        }

        public IMenuItem ItemData { get; }
    }

    internal sealed class Menu : IMenu
    {
        readonly BottomNavigationMenuView _menuView;
        readonly List<IMenuItem> _items = new List<IMenuItem>();

        public Menu(BottomNavigationMenuView menuView)
        {
            _menuView = menuView;
        }

        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            // In this stub the item is appended in call order and groupId and order are ignored,
            // unlike Android's menus, which place items by their order. There is also no limit on
            // the count here, whereas Material's BottomNavigationView throws
            // IllegalArgumentException past its maximum of five items.
            var item = new MenuItem(itemId, title);
            _items.Add(item);
            _menuView.OnItemAdded(item);
            return item;
        }

        public IMenuItem FindItem(int id)
        {
            return _items.Find(item => item.ItemId == id);
        }

        public IMenuItem GetItem(int index)
        {
            return _items[index];
        }

        public int Size()
        {
            return _items.Count;
        }

        sealed class MenuItem : IMenuItem
        {
            public MenuItem(int itemId, string title)
            {
                ItemId = itemId;
                Title = title;
            }

            public int ItemId { get; }

            public string Title { get; }

            public Drawable Icon { get; private set; }

            public bool IsEnabled { get; private set; } = true;

            public IMenuItem SetEnabled(bool enabled)
            {
                IsEnabled = enabled;
                return this;
            }

            public IMenuItem SetIcon(Drawable icon)
            {
                Icon = icon;
                return this;
            }
        }
    }
}

namespace Google.Android.Material.Tabs
{
    /// <summary>
    /// In this stub TabLayout is an empty FrameLayout, unlike Material's TabLayout, which is a
    /// HorizontalScrollView that holds and draws tabs.
    /// </summary>
    public class TabLayout : FrameLayout
    {
        public TabLayout(Context context) : base(context)
        {
        }
    }
}
