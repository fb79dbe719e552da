// Stand-in for Android.Views.View and ViewGroup (Mono.Android): plain view objects in a tree, laid out and drawn on request.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;

namespace Android.Views
{
    /// <summary>
    /// A view is a plain object: it has an id, a place in its parent, a size once laid out, and
    /// draws itself onto a canvas. Invalidate() queues a draw pass on the main looper, onto a
    /// bitmap of the view's size.
    /// </summary>
    public class View : Java.Lang.Object
    {
        ViewTreeObserver _viewTreeObserver;
        bool _drawPending;

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public int Id { get; set; }

        public string ContentDescription { get; set; }

        public ViewGroup Parent { get; internal set; }

        public Drawable Background { get; private set; }

        public int Left { get; private set; }

        public int Top { get; private set; }

        public int Right { get; private set; }

        public int Bottom { get; private set; }

        public int Width => Right - Left;

        public int Height => Bottom - Top;

        public bool WillNotDraw { get; private set; }

        public ViewTreeObserver ViewTreeObserver => _viewTreeObserver ??= new ViewTreeObserver();

        public event EventHandler Click;

        public void SetWillNotDraw(bool willNotDraw)
        {
            WillNotDraw = willNotDraw;
        }

        public void SetBackground(Drawable background)
        {
            Background = background;
        }

        /// <summary>
        /// Raises Click, as a tap on the view does. Returns whether a handler took it.
        /// </summary>
        public virtual bool PerformClick()
        {
            var click = Click;
            click?.Invoke(this, EventArgs.Empty);
            return click != null;
        }

        public View FindViewById(int id)
        {
            return FindViewTraversal(id);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewTraversal(id);
        }

        internal virtual View FindViewTraversal(int id)
        {
            return Id == id ? this : null;
        }

        /// <summary>
        /// Places the view in its parent's coordinates and lets it lay out its content.
        /// </summary>
        public void Layout(int l, int t, int r, int b)
        {
            var changed = l != Left || t != Top || r != Right || b != Bottom;
            Left = l;
            Top = t;
            Right = r;
            Bottom = b;
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        /// <summary>
        /// Draws the view (unless it will not draw) and then its children.
        /// </summary>
        public void Draw(Canvas canvas)
        {
            if (!WillNotDraw)
            {
                OnDraw(canvas);
            }
            DispatchDraw(canvas);
        }

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        protected virtual void DispatchDraw(Canvas canvas)
        {
        }

        /// <summary>
        /// Queues one draw pass on the main looper; a view without a size draws nothing.
        /// </summary>
        public void Invalidate()
        {
            lock (this)
            {
                if (_drawPending)
                {
                    return;
                }
                _drawPending = true;
            }
            Looper.MainLooper.Post(() =>
            {
                lock (this)
                {
                    _drawPending = false;
                }
                if (Width > 0 && Height > 0)
                {
                    using (var bitmap = Bitmap.CreateBitmap(Width, Height, Bitmap.Config.Argb8888))
                    using (var canvas = new Canvas(bitmap))
                    {
                        Draw(canvas);
                    }
                }
            });
        }

        /// <summary>
        /// Runs the global layout listeners of this view and of the views inside it.
        /// </summary>
        internal virtual void DispatchGlobalLayout()
        {
            _viewTreeObserver?.DispatchOnGlobalLayout();
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> _children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
            SetWillNotDraw(true);
        }

        public int ChildCount => _children.Count;

        /// <summary>
        /// The child at the index, or null when there is none.
        /// </summary>
        public View GetChildAt(int index)
        {
            return index >= 0 && index < _children.Count ? _children[index] : null;
        }

        public void AddView(View child)
        {
            AddView(child, -1);
        }

        public virtual void AddView(View child, int index)
        {
            if (child.Parent != null)
            {
                throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            }
            child.Parent = this;
            if (index < 0 || index > _children.Count)
            {
                _children.Add(child);
            }
            else
            {
                _children.Insert(index, child);
            }
        }

        public virtual void RemoveView(View child)
        {
            if (_children.Remove(child))
            {
                child.Parent = null;
            }
        }

        public void RemoveAllViews()
        {
            foreach (var child in _children.ToArray())
            {
                RemoveView(child);
            }
        }

        /// <summary>
        /// By default every child fills the group.
        /// </summary>
        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            foreach (var child in _children.ToArray())
            {
                child.Layout(0, 0, right - left, bottom - top);
            }
        }

        protected override void DispatchDraw(Canvas canvas)
        {
            foreach (var child in _children.ToArray())
            {
                if (child.Width > 0 && child.Height > 0)
                {
                    canvas.Save();
                    canvas.Translate(child.Left, child.Top);
                    canvas.ClipRect(0, 0, child.Width, child.Height);
                    child.Draw(canvas);
                    canvas.Restore();
                }
            }
        }

        internal override View FindViewTraversal(int id)
        {
            if (Id == id)
            {
                return this;
            }
            foreach (var child in _children.ToArray())
            {
                var found = child.FindViewTraversal(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal override void DispatchGlobalLayout()
        {
            base.DispatchGlobalLayout();
            foreach (var child in _children.ToArray())
            {
                child.DispatchGlobalLayout();
            }
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
        }
    }

    public sealed class ViewTreeObserver : Java.Lang.Object
    {
        readonly List<IOnGlobalLayoutListener> _globalLayoutListeners = new List<IOnGlobalLayoutListener>();

        public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener listener)
        {
            lock (_globalLayoutListeners)
            {
                _globalLayoutListeners.Add(listener);
            }
        }

        public void RemoveOnGlobalLayoutListener(IOnGlobalLayoutListener listener)
        {
            lock (_globalLayoutListeners)
            {
                _globalLayoutListeners.Remove(listener);
            }
        }

        /// <summary>
        /// Tells the listeners that a layout pass has ended.
        /// </summary>
        public void DispatchOnGlobalLayout()
        {
            IOnGlobalLayoutListener[] listeners;
            lock (_globalLayoutListeners)
            {
                listeners = _globalLayoutListeners.ToArray();
            }
            foreach (var listener in listeners)
            {
                listener.OnGlobalLayout();
            }
        }

        public interface IOnGlobalLayoutListener
        {
            void OnGlobalLayout();
        }
    }
}
