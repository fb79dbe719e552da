// Stand-in for Rg.Plugins.Popup ScaleAnimation: scales, fades and moves a popup's content in and out with Forms animations.
using System.Threading.Tasks;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Animations
{
    /// <summary>
    /// Unlike Rg.Plugins.Popup's ScaleAnimation, which implements the library's popup animation
    /// interface through base classes with overridable methods, this stub class has no base class
    /// or interface, and its methods are not virtual.
    /// </summary>
    public class ScaleAnimation
    {
        private const string BackgroundAnimationName = "PopupBackground";

        public MoveAnimationOptions PositionIn { get; set; } = MoveAnimationOptions.Center;
        public MoveAnimationOptions PositionOut { get; set; } = MoveAnimationOptions.Center;
        public double ScaleIn { get; set; } = 0.8;
        public double ScaleOut { get; set; } = 0.8;
        public uint DurationIn { get; set; } = 300;
        public uint DurationOut { get; set; } = 300;
        public Easing EasingIn { get; set; } = Easing.SinOut;
        public Easing EasingOut { get; set; } = Easing.SinIn;
        public bool HasBackgroundAnimation { get; set; } = true;

        /// <summary>
        /// Puts the content and background in their state before the page appears.
        /// </summary>
        public void Preparing(View content, PopupPage page)
        {
            if (HasBackgroundAnimation)
            {
                page.RestingBackgroundColor = page.BackgroundColor;
                page.BackgroundColor = page.BackgroundColor.MultiplyAlpha(0);
            }

            if (content != null)
            {
                content.Scale = ScaleIn;
                content.Opacity = 0;
                content.TranslationX = OffsetX(PositionIn, page);
                content.TranslationY = OffsetY(PositionIn, page);
            }
        }

        public Task Appearing(View content, PopupPage page)
        {
            var animations = new[]
            {
                FadeBackground(page, 0, 1, DurationIn, EasingIn),
                content?.ScaleTo(1, DurationIn, EasingIn) ?? Task.CompletedTask,
                content?.FadeTo(1, DurationIn, EasingIn) ?? Task.CompletedTask,
                content?.TranslateTo(0, 0, DurationIn, EasingIn) ?? Task.CompletedTask
            };
            return Task.WhenAll(animations);
        }

        public Task Disappearing(View content, PopupPage page)
        {
            if (HasBackgroundAnimation && page.RestingBackgroundColor == null)
                page.RestingBackgroundColor = page.BackgroundColor;

            var animations = new[]
            {
                FadeBackground(page, 1, 0, DurationOut, EasingOut),
                content?.ScaleTo(ScaleOut, DurationOut, EasingOut) ?? Task.CompletedTask,
                content?.FadeTo(0, DurationOut, EasingOut) ?? Task.CompletedTask,
                content?.TranslateTo(OffsetX(PositionOut, page), OffsetY(PositionOut, page), DurationOut, EasingOut) ?? Task.CompletedTask
            };
            return Task.WhenAll(animations);
        }

        /// <summary>
        /// Gives the content and background back their resting state once the page is gone.
        /// </summary>
        public void Disposing(View content, PopupPage page)
        {
            page.AbortAnimation(BackgroundAnimationName);
            if (page.RestingBackgroundColor is Color background)
            {
                page.BackgroundColor = background;
                page.RestingBackgroundColor = null;
            }

            if (content != null)
            {
                content.Scale = 1;
                content.Opacity = 1;
                content.TranslationX = 0;
                content.TranslationY = 0;
            }
        }

        private Task FadeBackground(PopupPage page, double from, double to, uint length, Easing easing)
        {
            if (!HasBackgroundAnimation || !(page.RestingBackgroundColor is Color background))
                return Task.CompletedTask;

            var done = new TaskCompletionSource<bool>();
            page.Animate(BackgroundAnimationName, alpha => page.BackgroundColor = background.MultiplyAlpha(alpha),
                from, to, length: length, easing: easing, finished: (_, cancelled) => done.TrySetResult(!cancelled));
            return done.Task;
        }

        private static double OffsetX(MoveAnimationOptions position, PopupPage page)
        {
            double width = page.Width > 0 ? page.Width : 0;
            return position == MoveAnimationOptions.Left ? -width : position == MoveAnimationOptions.Right ? width : 0;
        }

        private static double OffsetY(MoveAnimationOptions position, PopupPage page)
        {
            double height = page.Height > 0 ? page.Height : 0;
            return position == MoveAnimationOptions.Top ? -height : position == MoveAnimationOptions.Bottom ? height : 0;
        }
    }
}
