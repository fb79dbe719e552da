/*
 * Shows a list of actions as a Material bottom sheet and reports the tapped row back by its index.
 * The dialog holds the models and a callback. OnCreateView inflates the sheet, binds
 * ActionSheetAdapter to its ListView and attaches a layout listener that forces the sheet fully
 * open. A tap dismisses the sheet and then calls the callback with the row position, which is the
 * index into the model list passed in.
 */
using static Android.Views.View;
using Android.Views;
using Android.Widget;
using AlvoVex.Models.Infrastructure;
using Xamarin.Forms.Platform.Android;
using System.Collections.Generic;
using System;
using Google.Android.Material.BottomSheet;
using Android.App;
using Android.OS;

namespace AlvoVex.Droid.Views
{
    public class ActionSheetDialog : BottomSheetDialogFragment
    {
        readonly List<ActionSheetModel> _actionSheetModels;
        readonly Action<int> _actionClick;

        /// <summary>
        /// Runs on every global layout pass of the sheet's view, so the sheet is set back to
        /// expanded whenever layout happens, not just once.
        /// </summary>
        class CustomViewTreeObserver : Java.Lang.Object, ViewTreeObserver.IOnGlobalLayoutListener
        {
            readonly Google.Android.Material.BottomSheet.BottomSheetDialogFragment fragment;

            public CustomViewTreeObserver(Google.Android.Material.BottomSheet.BottomSheetDialogFragment fragment)
            {
                this.fragment = fragment;
            }

            public void OnGlobalLayout()
            {
                var dialog = (BottomSheetDialog)fragment.Dialog;
                // design_bottom_sheet is the Material library's container for the sheet content;
                // if it is not found yet, this pass does nothing.
                var view = dialog.FindViewById(Resource.Id.design_bottom_sheet);
                if (view != null)
                {
                    var sheet = (FrameLayout)view;
                    BottomSheetBehavior behavior = BottomSheetBehavior.From(sheet);
                    // Expanded shows the whole list at once instead of the collapsed peek height.
                    behavior.State = BottomSheetBehavior.StateExpanded;
                }
            }
        }

        public ActionSheetDialog(List<ActionSheetModel> actionSheetModels, Action<int> actionClick)
        {
            _actionSheetModels = actionSheetModels;
            _actionClick = actionClick;
        }

        /// <summary>
        /// Used by the system when it recreates the fragment, on rotation or process restore. The
        /// actions and the callback are gone then, so the sheet closes itself.
        /// </summary>
        public ActionSheetDialog()
        {
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Returning null leaves the fragment without a content view while Dismiss closes it.
            if (_actionSheetModels == null)
            {
                Dismiss();
                return null;
            }

            var view = inflater.Inflate(Resource.Layout.bottomsheetfragment, null);

            // The fixed content description lets accessibility tools identify the sheet as a
            // whole.
            view.ContentDescription = "ActionSheet";

            view.ViewTreeObserver.AddOnGlobalLayoutListener(new CustomViewTreeObserver(this));

            ListView listView = view.FindViewById<ListView>(Resource.Id.actionSheetList);
            var actionSheetAdapter = new ActionSheetAdapter(Activity, _actionSheetModels);

            listView.Adapter = actionSheetAdapter;
            listView.ItemClick += (sender, args) =>
            {
                // Dismissing before the callback means the sheet is already closing when the
                // chosen action runs.
                Dismiss();
                _actionClick(args.Position);
            };

            return view;
        }

        public class ActionSheetAdapter : BaseAdapter<ActionSheetModel>
        {
            readonly Android.App.Activity _context;
            readonly List<ActionSheetModel> _actionSheetModels;

            public ActionSheetAdapter(Android.App.Activity activity, List<ActionSheetModel> actionSheetModels)
            {
                _context = activity;
                _actionSheetModels = actionSheetModels;
            }

            public override ActionSheetModel this[int position] => _actionSheetModels[position];

            /// <summary>
            /// Ids are just positions, since rows have no other key.
            /// </summary>
            public override long GetItemId(int position)
            {
                return position;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                View view = convertView;
                // Rows are recycled, so a new row is inflated only when none is handed in, and
                // each field is set below.
                if (view == null)
                {
                    view = _context.LayoutInflater.Inflate(Resource.Layout.itemactionsheetrow, null);
                }

                var item = _actionSheetModels[position];

                var titleTextView = view.FindViewById<TextView>(Resource.Id.actionSheetRowLabel);
                titleTextView.Text = item.Title;
                titleTextView.SetTextColor(item.TextColor.ToAndroid());

                if (!string.IsNullOrEmpty(item.IconName))
                {
                    ImageView iconView = view.FindViewById<ImageView>(Resource.Id.actionSheetRowIcon);
                    // GetIdentifier looks up a drawable by name in the app package; an unknown
                    // name returns 0, which leaves the icon empty.
                    int resId = _context.Resources.GetIdentifier(item.IconName, "drawable", Application.Context.ApplicationInfo.PackageName);
                    iconView.SetImageResource(resId);
                    // A row is given a content description, its title, only when it has an icon.
                    view.ContentDescription = item.Title;
                }
                else
                {
                    // A recycled row may still show the icon of the action it had before.
                    view.FindViewById<ImageView>(Resource.Id.actionSheetRowIcon).SetImageResource(0);
                    view.ContentDescription = null;
                }

                return view;
            }

            public override int Count => _actionSheetModels.Count;
        }
    }
}
