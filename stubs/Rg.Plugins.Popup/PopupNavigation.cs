// Stand-in for Rg.Plugins.Popup: the popup stack (no platform window; pages are kept in order, get their
// appearing/disappearing calls and run their animations).
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Events
{
    public class PopupNavigationEventArgs : EventArgs
    {
        public PopupNavigationEventArgs(PopupPage page, bool isAnimated)
        {
            Page = page;
            IsAnimated = isAnimated;
        }

        public PopupPage Page { get; }

        public bool IsAnimated { get; }
    }
}

namespace Rg.Plugins.Popup.Contracts
{
    public interface IPopupNavigation
    {
        event EventHandler<PopupNavigationEventArgs> Pushing;

        event EventHandler<PopupNavigationEventArgs> Pushed;

        event EventHandler<PopupNavigationEventArgs> Popping;

        event EventHandler<PopupNavigationEventArgs> Popped;

        IReadOnlyList<PopupPage> PopupStack { get; }

        Task PushAsync(PopupPage page, bool animate = true);

        Task PopAsync(bool animate = true);

        Task PopAllAsync(bool animate = true);

        Task RemovePageAsync(PopupPage page, bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        private static readonly Lazy<IPopupNavigation> _instance = new(() => new PopupNavigationImpl());

        public static IPopupNavigation Instance => _instance.Value;
    }

    internal sealed class PopupNavigationImpl : IPopupNavigation
    {
        private readonly List<PopupPage> _popupStack = new();

        public event EventHandler<PopupNavigationEventArgs> Pushing;

        public event EventHandler<PopupNavigationEventArgs> Pushed;

        public event EventHandler<PopupNavigationEventArgs> Popping;

        public event EventHandler<PopupNavigationEventArgs> Popped;

        public IReadOnlyList<PopupPage> PopupStack => _popupStack;

        public async Task PushAsync(PopupPage page, bool animate = true)
        {
            if (_popupStack.Contains(page))
            {
                throw new InvalidOperationException("The page has been pushed already. Pop or remove the page before to push it again");
            }

            Pushing?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            _popupStack.Add(page);
            page.Parent ??= Application.Current;

            // animate is used exactly as passed. The library also turns animation off when the
            // platform's system animations are disabled.
            if (animate)
            {
                page.PreparingAnimation();
            }

            page.SendAppearing();

            if (animate)
            {
                await page.AppearingAnimation().ConfigureAwait(true);
            }

            Pushed?.Invoke(this, new PopupNavigationEventArgs(page, animate));
        }

        public Task PopAsync(bool animate = true)
        {
            if (_popupStack.Count == 0)
            {
                throw new IndexOutOfRangeException("No Page in PopupStack");
            }

            return RemovePageAsync(_popupStack[_popupStack.Count - 1], animate);
        }

        /// <summary>
        /// Pages are removed one after another, and each finishes its disappearing animation before
        /// the next starts. The library starts removing all pages at once and awaits them together.
        /// </summary>
        public async Task PopAllAsync(bool animate = true)
        {
            if (_popupStack.Count == 0)
            {
                throw new IndexOutOfRangeException("No Page in PopupStack");
            }

            foreach (var page in _popupStack.ToList())
            {
                await RemovePageAsync(page, animate).ConfigureAwait(true);
            }
        }

        public async Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
            {
                throw new InvalidOperationException("Page can not be null");
            }

            if (!_popupStack.Contains(page))
            {
                throw new InvalidOperationException("The page has not been pushed yet or has been removed already");
            }

            Popping?.Invoke(this, new PopupNavigationEventArgs(page, animate));

            if (animate)
            {
                await page.DisappearingAnimation().ConfigureAwait(true);
            }

            page.SendDisappearing();
            _popupStack.Remove(page);

            if (animate)
            {
                page.DisposingAnimation();
            }

            if (page.Parent == Application.Current)
            {
                page.Parent = null;
            }

            Popped?.Invoke(this, new PopupNavigationEventArgs(page, animate));
        }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtensions
    {
        public static Task PushPopupAsync(this INavigation sender, PopupPage page, bool animate = true) =>
            PopupNavigation.Instance.PushAsync(page, animate);

        public static Task PopPopupAsync(this INavigation sender, bool animate = true) =>
            PopupNavigation.Instance.PopAsync(animate);

        public static Task PopAllPopupAsync(this INavigation sender, bool animate = true) =>
            PopupNavigation.Instance.PopAllAsync(animate);

        public static Task RemovePopupPageAsync(this INavigation sender, PopupPage page, bool animate = true) =>
            PopupNavigation.Instance.RemovePageAsync(page, animate);
    }
}
