// Stand-in for the renderer base classes of Xamarin.Forms.Platform.Android: each Forms element gets an Android view that follows it, built as a tree like the element tree.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.Content;
using Xamarin.Forms.Internals;
using AColor = Android.Graphics.Color;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace Xamarin.Forms.Platform.Android
{
    public interface IVisualElementRenderer : IRegisterable, IDisposable
    {
        VisualElement Element { get; }

        AView View { get; }

        void SetElement(VisualElement element);

        /// <summary>
        /// The element's size as the native view would take it, in Forms units (dp).
        /// </summary>
        SizeRequest GetDesiredSize(double widthConstraint, double heightConstraint);

        /// <summary>
        /// Places the native view where the element's bounds say.
        /// </summary>
        void UpdateLayout();
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    /// <summary>
    /// [assembly: ExportRenderer(typeof(TheElement), typeof(TheRenderer))]: Forms.Init registers it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Platform
    {
        static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> _renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

        /// <summary>
        /// Creates the renderer registered for the element's type (or the default one) with the
        /// context, and gives it the element, which builds the renderers of its children too.
        /// </summary>
        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }
            var renderer = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element, context) ?? new DefaultRenderer(context);
            renderer.SetElement(element);
            return renderer;
        }

        public static IVisualElementRenderer GetRenderer(VisualElement bindable)
        {
            return bindable != null && _renderers.TryGetValue(bindable, out var renderer) ? renderer : null;
        }

        public static void SetRenderer(VisualElement bindable, IVisualElementRenderer value)
        {
            if (value == null)
            {
                _renderers.Remove(bindable);
            }
            else
            {
                _renderers.AddOrUpdate(bindable, value);
            }
        }
    }

    /// <summary>
    /// A view group that follows its element: it is placed at the element's bounds, hears the
    /// element's property changes, and holds the renderers of the element's visual children,
    /// made and disposed as children come and go.
    /// </summary>
    public abstract class VisualElementRenderer<TElement> : AViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        readonly Dictionary<VisualElement, IVisualElementRenderer> _childRenderers = new Dictionary<VisualElement, IVisualElementRenderer>();
        bool _disposed;

        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        public AView View => this;

        public AViewGroup ViewGroup => this;

        public event EventHandler<ElementChangedEventArgs<TElement>> ElementChanged;

        /// <summary>
        /// The renderers of the element's children, by child.
        /// </summary>
        public IReadOnlyDictionary<VisualElement, IVisualElementRenderer> ChildRenderers => _childRenderers;

        /// <summary>
        /// Whether the renderers of the element's children are made and held here; a renderer
        /// that lays out its children itself answers false.
        /// </summary>
        protected virtual bool ManageChildRenderers => true;

        void IVisualElementRenderer.SetElement(VisualElement element)
        {
            if (!(element is TElement typedElement))
            {
                throw new ArgumentException($"{GetType().Name} renders {typeof(TElement).Name}, not {element?.GetType().Name ?? "null"}.", nameof(element));
            }
            SetElement(typedElement);
        }

        public void SetElement(TElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }
            var oldElement = Element;
            if (oldElement == element)
            {
                return;
            }
            if (oldElement != null)
            {
                Detach(oldElement);
            }

            Element = element;
            Platform.SetRenderer(element, this);
            element.PropertyChanged += OnElementPropertyChanged;
            ((IVisualElementController)element).IsPlatformEnabled = true;

            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, element));

            if (ManageChildRenderers)
            {
                element.ChildAdded += OnChildAdded;
                element.ChildRemoved += OnChildRemoved;
                foreach (var child in element.LogicalChildren.OfType<VisualElement>().ToArray())
                {
                    AddChildRenderer(child);
                }
            }
            UpdateLayout();
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
            ElementChanged?.Invoke(this, e);
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only X, Y, Width and Height reach the view here. Xamarin.Forms renderers also apply
            // opacity, visibility, background colour, rotation, scale, translation and input
            // transparency as those properties change.
            if (e.PropertyName == VisualElement.XProperty.PropertyName
                || e.PropertyName == VisualElement.YProperty.PropertyName
                || e.PropertyName == VisualElement.WidthProperty.PropertyName
                || e.PropertyName == VisualElement.HeightProperty.PropertyName)
            {
                UpdateLayout();
            }
        }

        /// <summary>
        /// A plain measure: text elements take their text at an average glyph width of 0.55 of
        /// the font size, wrapped to the width constraint, with 1.2 lines of height per line;
        /// other elements need no room of their own.
        /// </summary>
        public virtual SizeRequest GetDesiredSize(double widthConstraint, double heightConstraint)
        {
            string text;
            double fontSize;
            var padding = new Thickness(0);
            // No Android view is measured here. Xamarin.Forms renderers measure the native view
            // with Android's Measure and convert its pixels to dp, so real sizes follow the actual
            // font and control.
            switch (Element)
            {
                case Label label:
                    text = label.FormattedText?.ToString() ?? label.Text;
                    fontSize = label.FontSize;
                    break;
                case Button button:
                    text = button.Text;
                    fontSize = button.FontSize;
                    padding = new Thickness(16, 10);
                    break;
                case Entry entry:
                    text = string.IsNullOrEmpty(entry.Text) ? entry.Placeholder : entry.Text;
                    fontSize = entry.FontSize;
                    padding = new Thickness(4, 12);
                    break;
                case Editor editor:
                    text = string.IsNullOrEmpty(editor.Text) ? editor.Placeholder : editor.Text;
                    fontSize = editor.FontSize;
                    padding = new Thickness(4, 12);
                    break;
                default:
                    return new SizeRequest(Size.Zero);
            }
            if (fontSize <= 0)
            {
                fontSize = 14;
            }
            var lineHeight = fontSize * 1.2;
            var textWidth = (text ?? string.Empty).Length * fontSize * 0.55;
            var availableWidth = double.IsInfinity(widthConstraint) ? double.PositiveInfinity : Math.Max(widthConstraint - padding.HorizontalThickness, fontSize);
            var width = Math.Min(textWidth, availableWidth);
            var lines = width > 0 ? Math.Max(1, Math.Ceiling(textWidth / width)) : 1;
            var size = new Size(width + padding.HorizontalThickness, lines * lineHeight + padding.VerticalThickness);
            return new SizeRequest(size, new Size(Math.Min(size.Width, fontSize + padding.HorizontalThickness), lineHeight + padding.VerticalThickness));
        }

        public void UpdateLayout()
        {
            var element = Element;
            if (element == null || element.Width < 0 || element.Height < 0)
            {
                return;
            }
            var left = (int)Context.ToPixels(element.X);
            var top = (int)Context.ToPixels(element.Y);
            Layout(left, top, left + (int)Context.ToPixels(element.Width), top + (int)Context.ToPixels(element.Height));
        }

        /// <summary>
        /// Child renderers go where their elements' bounds say; any other view (a native control)
        /// fills this one.
        /// </summary>
        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            for (var i = 0; i < ChildCount; i++)
            {
                var child = GetChildAt(i);
                if (child is IVisualElementRenderer renderer && renderer.Element != null)
                {
                    renderer.UpdateLayout();
                }
                else
                {
                    child.Layout(0, 0, right - left, bottom - top);
                }
            }
        }

        void OnChildAdded(object sender, ElementEventArgs e)
        {
            if (e.Element is VisualElement child)
            {
                AddChildRenderer(child);
            }
        }

        void OnChildRemoved(object sender, ElementEventArgs e)
        {
            if (e.Element is VisualElement child)
            {
                RemoveChildRenderer(child);
            }
        }

        void AddChildRenderer(VisualElement child)
        {
            if (_disposed || _childRenderers.ContainsKey(child))
            {
                return;
            }
            var renderer = Platform.CreateRendererWithContext(child, Context);
            _childRenderers[child] = renderer;
            AddView(renderer.View);
        }

        void RemoveChildRenderer(VisualElement child)
        {
            if (_childRenderers.Remove(child, out var renderer))
            {
                renderer.View.Parent?.RemoveView(renderer.View);
                renderer.Dispose();
            }
        }

        void Detach(TElement element)
        {
            element.PropertyChanged -= OnElementPropertyChanged;
            element.ChildAdded -= OnChildAdded;
            element.ChildRemoved -= OnChildRemoved;
            foreach (var child in _childRenderers.Keys.ToArray())
            {
                RemoveChildRenderer(child);
            }
            if (Platform.GetRenderer(element) == this)
            {
                Platform.SetRenderer(element, null);
                ((IVisualElementController)element).IsPlatformEnabled = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                if (Element != null)
                {
                    Detach(Element);
                }
                Parent?.RemoveView(this);
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The renderer of an element whose type has none registered: a plain view group.
    /// </summary>
    public class DefaultRenderer : VisualElementRenderer<VisualElement>
    {
        public DefaultRenderer(Context context) : base(context)
        {
        }
    }

    /// <summary>
    /// A renderer whose element is shown by one native view, the Control, which fills it.
    /// </summary>
    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        protected void SetNativeControl(TNativeView control)
        {
            if (Control != null)
            {
                RemoveView(Control);
            }
            Control = control;
            if (control != null)
            {
                AddView(control, 0);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing && Control != null)
            {
                var control = Control;
                Control = null;
                control.Parent?.RemoveView(control);
                control.Dispose();
            }
        }
    }

    public abstract class ViewRenderer : ViewRenderer<View, AView>
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }
    }

    public static class ColorExtensions
    {
        /// <summary>
        /// Each component from 0..1 to 0..255; Color.Default (all -1) becomes transparent.
        /// </summary>
        public static AColor ToAndroid(this Color self)
        {
            return new AColor(ToByte(self.R), ToByte(self.G), ToByte(self.B), ToByte(self.A));
        }

        static int ToByte(double component)
        {
            return (int)Math.Round(Math.Clamp(component, 0, 1) * 255);
        }
    }

    public static class ContextExtensions
    {
        public static float ToPixels(this Context self, double dp)
        {
            return (float)Math.Round(dp * self.Resources.DisplayMetrics.Density);
        }

        public static double FromPixels(this Context self, double pixels)
        {
            return pixels / self.Resources.DisplayMetrics.Density;
        }

        /// <summary>
        /// The activity the context is or wraps, or null.
        /// </summary>
        public static global::Android.App.Activity GetActivity(this Context context)
        {
            while (context != null)
            {
                if (context is global::Android.App.Activity activity)
                {
                    return activity;
                }
                context = (context as ContextWrapper)?.BaseContext;
            }
            return null;
        }

        public static AndroidX.Fragment.App.FragmentManager GetFragmentManager(this Context context)
        {
            if (!(context.GetActivity() is AndroidX.Fragment.App.FragmentActivity activity))
            {
                throw new InvalidOperationException("The context is not a FragmentActivity.");
            }
            return activity.SupportFragmentManager;
        }
    }
}
