// Stand-in for Android.Widget (Mono.Android): layouts, text and image views, list views with adapters, and toasts.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }

        /// <summary>
        /// The text colour as an ARGB int; black until set.
        /// </summary>
        public int CurrentTextColor { get; private set; } = unchecked((int)0xff000000);

        public Typeface Typeface { get; private set; } = Typeface.Default;

        public InputTypes InputType { get; set; }

        public ImeAction ImeOptions { get; set; }

        public void SetTextColor(Color color)
        {
            CurrentTextColor = color.ToArgb();
        }

        public void SetTypeface(Typeface typeface)
        {
            Typeface = typeface ?? Typeface.Default;
        }

        /// <summary>
        /// Sets the input type without changing how keys are read.
        /// </summary>
        public void SetRawInputType(InputTypes type)
        {
            InputType = type;
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        /// <summary>
        /// The image shown, or null.
        /// </summary>
        public Drawable Drawable { get; private set; }

        /// <summary>
        /// Shows the app's drawable with this id; an id that names none (such as 0) leaves the
        /// view empty, as Android does.
        /// </summary>
        public void SetImageResource(int resId)
        {
            Drawable = null;
            if (resId == 0)
            {
                return;
            }
            try
            {
                Drawable = AndroidX.Core.Content.ContextCompat.GetDrawable(Context, resId);
            }
            catch (Android.Content.Res.Resources.NotFoundException e)
            {
                Android.Util.Log.Info("ImageView", "Unable to find resource: " + e.Message);
            }
        }
    }

    public interface IListAdapter
    {
        int Count { get; }

        long GetItemId(int position);

        View GetView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        public abstract int Count { get; }

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    public class AdapterView : ViewGroup
    {
        public AdapterView(Context context) : base(context)
        {
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }

            public View View { get; }

            public int Position { get; }

            public long Id { get; }
        }
    }

    /// <summary>
    /// Its rows are the adapter's views, built when the list is laid out. A tap on a row is
    /// PerformItemClick.
    /// </summary>
    public class ListView : AdapterView
    {
        IListAdapter _adapter;
        bool _rowsStale;

        public ListView(Context context) : base(context)
        {
        }

        public IListAdapter Adapter
        {
            get => _adapter;
            // Rows are rebuilt only at the next layout after this setter runs. Android's ListView
            // also rebuilds them when the adapter reports that its data changed.
            set
            {
                _adapter = value;
                _rowsStale = true;
            }
        }

        public int SelectorResourceId { get; private set; }

        public Color CacheColorHint { get; set; }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        public void SetSelector(int resID)
        {
            SelectorResourceId = resID;
        }

        /// <summary>
        /// Runs the item click handler for the row, as a tap does. Returns whether a handler took
        /// it.
        /// </summary>
        public bool PerformItemClick(View view, int position, long id)
        {
            // This only raises ItemClick. Unlike Android, it plays no click sound, sends no
            // accessibility event and does not update checked items for a choice mode.
            var itemClick = ItemClick;
            itemClick?.Invoke(this, new ItemClickEventArgs(this, view, position, id));
            return itemClick != null;
        }

        /// <summary>
        /// Taps the row at the position.
        /// </summary>
        public bool PerformItemClick(int position)
        {
            // Android's ListView has no overload that takes only a position. Here every item has a
            // row, so the child at the position is that item's row.
            if (_adapter == null || position < 0 || position >= _adapter.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            return PerformItemClick(GetChildAt(position), position, _adapter.GetItemId(position));
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            if (_rowsStale)
            {
                _rowsStale = false;
                RemoveAllViews();
                // Every item gets a row, each built with a null convertView, and the height is
                // split evenly among the rows with no scrolling. Android's ListView makes only the
                // rows that fit and reuses old ones.
                for (var position = 0; _adapter != null && position < _adapter.Count; position++)
                {
                    AddView(_adapter.GetView(position, null, this));
                }
            }
            var rowHeight = ChildCount > 0 ? (bottom - top) / ChildCount : 0;
            for (var position = 0; position < ChildCount; position++)
            {
                GetChildAt(position).Layout(0, position * rowHeight, right - left, (position + 1) * rowHeight);
            }
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    /// <summary>
    /// Showing a toast writes "Toast: text" to the log.
    /// </summary>
    public class Toast : Java.Lang.Object
    {
        readonly string _text;

        Toast(string text, ToastLength duration)
        {
            _text = text;
            Duration = duration;
        }

        public ToastLength Duration { get; }

        /// <summary>
        /// The context is ignored here, unlike Android, which uses it to build the toast's view.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(text, duration);
        }

        public void Show()
        {
            Android.Util.Log.Info("Toast", _text);
        }

        public void Cancel()
        {
            Android.Util.Log.Info("Toast", "cancelled: " + _text);
        }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        ClassText = 0x1,
        TextVariationEmailAddress = 0x20,
        TextVariationPassword = 0x80,
        TextFlagNoSuggestions = 0x80000,
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction
    {
        Done = 6,
    }
}

namespace Android
{
    /// <summary>
    /// The system's own resources.
    /// </summary>
    public static class Resource
    {
        public static class Color
        {
            public const int Transparent = 17170445;
        }
    }
}
