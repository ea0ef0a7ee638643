// Stand-in for Rg.Plugins.Popup: the popup animations (run with Xamarin.Forms' own animation extensions).
using Rg.Plugins.Popup.Interfaces.Animations;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Interfaces.Animations
{
    public interface IPopupAnimation
    {
        void Preparing(View content, PopupPage page);

        void Disposing(View content, PopupPage page);

        Task Appearing(View content, PopupPage page);

        Task Disappearing(View content, PopupPage page);
    }
}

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

namespace Rg.Plugins.Popup.Animations.Base
{
    public abstract class BaseAnimation : IPopupAnimation
    {
        private const uint DefaultDuration = 200;

        public uint DurationIn { get; set; } = DefaultDuration;

        public uint DurationOut { get; set; } = DefaultDuration;

        public Easing EasingIn { get; set; } = Easing.Linear;

        public Easing EasingOut { get; set; } = Easing.Linear;

        public abstract void Preparing(View content, PopupPage page);

        public abstract void Disposing(View content, PopupPage page);

        public abstract Task Appearing(View content, PopupPage page);

        public abstract Task Disappearing(View content, PopupPage page);

        /// <summary>How far the content travels to leave the page at the top or bottom.</summary>
        protected virtual int GetTopOffset(View content, Page page) =>
            (int)(((content?.Height ?? 0) + page.Height) / 2);

        /// <summary>How far the content travels to leave the page at the left or right.</summary>
        protected virtual int GetLeftOffset(View content, Page page) =>
            (int)(((content?.Width ?? 0) + page.Width) / 2);

        protected virtual void HidePage(Page page) => page.IsVisible = false;

        protected virtual void ShowPage(Page page) => page.IsVisible = true;
    }
}

namespace Rg.Plugins.Popup.Animations
{
    using Rg.Plugins.Popup.Animations.Base;

    /// <summary>Fades the page's background in and out.</summary>
    public class FadeAnimation : BaseAnimation
    {
        private double _defaultOpacity;

        public bool HasBackgroundAnimation { get; set; } = true;

        public override void Preparing(View content, PopupPage page)
        {
            if (HasBackgroundAnimation && page.Content != null)
            {
                _defaultOpacity = page.Opacity;
                page.Opacity = 0;
            }
            else if (content != null)
            {
                _defaultOpacity = content.Opacity;
                content.Opacity = 0;
            }
        }

        public override void Disposing(View content, PopupPage page)
        {
            if (HasBackgroundAnimation && page.Content != null)
            {
                page.Opacity = _defaultOpacity;
            }
            else if (content != null)
            {
                content.Opacity = _defaultOpacity;
            }
        }

        public override Task Appearing(View content, PopupPage page)
        {
            if (HasBackgroundAnimation && page.Content != null)
            {
                return page.FadeTo(1, DurationIn, EasingIn);
            }

            return content != null ? content.FadeTo(1, DurationIn, EasingIn) : Task.CompletedTask;
        }

        public override Task Disappearing(View content, PopupPage page)
        {
            _defaultOpacity = HasBackgroundAnimation && page.Content != null ? page.Opacity : content?.Opacity ?? 1;

            if (HasBackgroundAnimation && page.Content != null)
            {
                return page.FadeTo(0, DurationOut, EasingOut);
            }

            return content != null ? content.FadeTo(0, DurationOut, EasingOut) : Task.CompletedTask;
        }
    }
}
