// The app's resource ids that the generated Resource.designer.cs does not declare: the Styleable
// arrays it fills, and the ids of the resources this head ships under Resources/.
[assembly: global::Android.Runtime.ResourceDesigner("AlvoVex.Droid.Resource", IsApplication = true)]

namespace AlvoVex.Droid
{
    public partial class Resource
    {
        public partial class Styleable
        {
            public static int[] ActionBar;
            public static int[] ActionBarLayout;
            public static int[] ActionMenuItemView;
            public static int[] ActionMenuView;
            public static int[] ActionMode;
            public static int[] ActivityChooserView;
            public static int[] AlertDialog;
            public static int[] AnimatedStateListDrawableCompat;
            public static int[] AnimatedStateListDrawableItem;
            public static int[] AnimatedStateListDrawableTransition;
            public static int[] AppBarLayout;
            public static int[] AppBarLayoutStates;
            public static int[] AppBarLayout_Layout;
            public static int[] AppCompatImageView;
            public static int[] AppCompatSeekBar;
            public static int[] AppCompatTextHelper;
            public static int[] AppCompatTextView;
            public static int[] AppCompatTheme;
            public static int[] BottomAppBar;
            public static int[] BottomNavigationView;
            public static int[] BottomSheetBehavior_Layout;
            public static int[] ButtonBarLayout;
            public static int[] CardView;
            public static int[] Chip;
            public static int[] ChipGroup;
            public static int[] CollapsingToolbarLayout;
            public static int[] CollapsingToolbarLayout_Layout;
            public static int[] ColorStateListItem;
            public static int[] CompoundButton;
            public static int[] CoordinatorLayout;
            public static int[] CoordinatorLayout_Layout;
            public static int[] DesignTheme;
            public static int[] DrawerArrowToggle;
            public static int[] FloatingActionButton;
            public static int[] FloatingActionButton_Behavior_Layout;
            public static int[] FlowLayout;
            public static int[] FontFamily;
            public static int[] FontFamilyFont;
            public static int[] ForegroundLinearLayout;
            public static int[] Fragment;
            public static int[] FragmentContainerView;
            public static int[] GradientColor;
            public static int[] GradientColorItem;
            public static int[] ItemsViewRendererTheme;
            public static int[] LinearLayoutCompat;
            public static int[] LinearLayoutCompat_Layout;
            public static int[] ListPopupWindow;
            public static int[] LoadingImageView;
            public static int[] MaterialButton;
            public static int[] MaterialCardView;
            public static int[] MaterialComponentsTheme;
            public static int[] MediaRouteButton;
            public static int[] MenuGroup;
            public static int[] MenuItem;
            public static int[] MenuView;
            public static int[] NavigationView;
            public static int[] PopupWindow;
            public static int[] PopupWindowBackgroundState;
            public static int[] RecycleListView;
            public static int[] RecyclerView;
            public static int[] ScrimInsetsFrameLayout;
            public static int[] ScrollingViewBehavior_Layout;
            public static int[] ScrollViewRendererTheme;
            public static int[] SearchView;
            public static int[] SignInButton;
            public static int[] Snackbar;
            public static int[] SnackbarLayout;
            public static int[] Spinner;
            public static int[] StateListDrawable;
            public static int[] StateListDrawableItem;
            public static int[] SwitchCompat;
            public static int[] TabItem;
            public static int[] TabLayout;
            public static int[] TextAppearance;
            public static int[] TextInputLayout;
            public static int[] ThemeEnforcement;
            public static int[] Toolbar;
            public static int[] View;
            public static int[] ViewBackgroundHelper;
            public static int[] ViewStubCompat;
        }

        public class Drawable
        {
            public const int app_icon = 0x7f080000;
            public const int ic_action_sheet_details = 0x7f080001;
            public const int ic_action_sheet_read = 0x7f080002;
            public const int ic_action_sheet_remove = 0x7f080003;
            public const int ic_tab_profile = 0x7f080004;
            public const int ic_tab_reading_now = 0x7f080005;
            public const int ic_tab_shelf = 0x7f080006;
        }

        public class Id
        {
            public const int actionSheetList = 0x7f090000;
            public const int actionSheetRowIcon = 0x7f090001;
            public const int actionSheetRowLabel = 0x7f090002;
            public const int design_bottom_sheet = 0x7f090003;
            public const int sliding_tabs = 0x7f090004;
            public const int toolbar = 0x7f090005;
        }

        public class Layout
        {
            public const int bottomsheetfragment = 0x7f0c0000;
            public const int itemactionsheetrow = 0x7f0c0001;
            public const int Tabbar = 0x7f0c0002;
            public const int Toolbar = 0x7f0c0003;
        }

        public class Style
        {
            public const int MainTheme = 0x7f110000;
            public const int MainTheme_Splash = 0x7f110001;
        }
    }
}
