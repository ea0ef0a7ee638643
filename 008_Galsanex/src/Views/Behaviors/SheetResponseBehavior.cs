/*
 * Base class for behaviors on visual elements that react to a sheet shown over their page.
 * Attaching adds the instance to SheetInteractionBehavior's shared responder list, and detaching
 * removes it. That class calls the internal Handle methods, and each first checks through
 * DoesSheetMatch that the sheet covers the page hosting the element. A matching call starts the
 * virtual On hook and the public event together. From Opening until Closing or Closed, the sheet's
 * ContentSizeChanged is followed to raise resize notifications.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using Mvvm.Core;
using Rg.Plugins.Popup.Pages;
using Galsanex.Views.Pages;
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors
{
    public class SheetResponseBehavior : BindableBehavior<VisualElement>
    {
        public event EventHandler<SheetEventArgs> SheetClosed;

        public event EventHandler<SheetEventArgs> SheetClosing;

        public event EventHandler<SheetEventArgs> SheetOpened;

        public event EventHandler<SheetEventArgs> SheetOpening;

        public event EventHandler<SheetEventArgs> SheetResized;

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            // From here on every sheet lifecycle change reaches this instance, whether or not it
            // matches.
            SheetInteractionBehavior.AddResponder(this);
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            SheetInteractionBehavior.RemoveResponder(this);
            base.OnDetachingFrom(bindable);
        }

        protected virtual Task OnSheetClosed(SheetPage sheet)
        {
            return Task.CompletedTask;
        }

        protected virtual Task OnSheetClosing(SheetPage sheet)
        {
            return Task.CompletedTask;
        }

        protected virtual Task OnSheetOpened(SheetPage sheet)
        {
            return Task.CompletedTask;
        }

        protected virtual Task OnSheetOpening(SheetPage sheet)
        {
            return Task.CompletedTask;
        }

        internal Task HandleClosedSheet(SheetPage sheet)
        {
            if (!DoesSheetMatch(sheet))
            {
                return Task.CompletedTask;
            }

            // Removing a handler that is not attached does nothing, so unsubscribing both here and
            // in HandleClosingSheet is harmless when both run.
            sheet.ContentSizeChanged -= WhenSheetContentSizeChanges;

            // The override and the event subscribers are both started before WhenAll. The returned
            // task completes when both finish.
            return Task.WhenAll(
                OnSheetClosed(sheet),
                SheetClosed.InvokeAsync(this, new SheetEventArgs(sheet)));
        }

        internal Task HandleClosingSheet(SheetPage sheet)
        {
            if (!DoesSheetMatch(sheet))
            {
                return Task.CompletedTask;
            }

            sheet.ContentSizeChanged -= WhenSheetContentSizeChanges;

            return Task.WhenAll(
                OnSheetClosing(sheet),
                SheetClosing.InvokeAsync(this, new SheetEventArgs(sheet)));
        }

        internal Task HandleOpenedSheet(SheetPage sheet)
        {
            if (!DoesSheetMatch(sheet))
            {
                return Task.CompletedTask;
            }

            return Task.WhenAll(
                OnSheetOpened(sheet),
                SheetOpened.InvokeAsync(this, new SheetEventArgs(sheet)));
        }

        internal Task HandleOpeningSheet(SheetPage sheet)
        {
            if (!DoesSheetMatch(sheet))
            {
                return Task.CompletedTask;
            }

            // Subscribed only for a matching sheet, so resize calls follow just the sheet covering
            // this element's page until Closing or Closed unsubscribes.
            sheet.ContentSizeChanged += WhenSheetContentSizeChanges;

            return Task.WhenAll(
                OnSheetOpening(sheet),
                SheetOpening.InvokeAsync(this, new SheetEventArgs(sheet)));
        }

        private async void WhenSheetContentSizeChanges(object sender, EventArgs e)
        {
            // Checks the match again, because the navigation stack may have changed since Opening.
            if (!(sender is SheetPage sheet) || !DoesSheetMatch(sheet))
            {
                return;
            }

            await Task.WhenAll(
                OnSheetResized(sheet),
                SheetResized.InvokeAsync(this, new SheetEventArgs(sheet)));
        }

        public SheetPage FindSheet()
        {
            var page = AssociatedObject?.FindParentPage();
            if (page is null)
            {
                return null;
            }

            var navigator = PageNavigationBehavior.GetNavigator(page);
            if (navigator == null)
            {
                return null;
            }

            // Takes the topmost SheetPage on the navigator that hosts the element's page. Each
            // missing step, or a sheet that does not match, yields null.
            var sheet = navigator.GetNavigationStack().Reverse().OfType<SheetPage>().FirstOrDefault();
            if (sheet == null)
            {
                return null;
            }

            if (!DoesSheetMatch(sheet))
            {
                return null;
            }

            return sheet;
        }

        protected virtual Task OnSheetResized(SheetPage sheet)
        {
            return Task.CompletedTask;
        }

        private bool DoesSheetMatch(SheetPage sheet, ShellBase navigator = null)
        {
            if (navigator == null)
            {
                // Callers in this class never pass a navigator, so it is always taken from the
                // sheet.
                navigator = PageNavigationBehavior.GetNavigator(sheet);
            }

            if (navigator == null)
            {
                return false;
            }

            // A sheet matches when the topmost page on its navigator that is neither a sheet nor a
            // popup is the very page containing the element, compared by reference. For example, a
            // sheet over page A is ignored by an element on page B.
            var currentPage = navigator.GetNavigationStack().Reverse()
                .FirstOrDefault(p => !(p is SheetPage || p is PopupPage));
            var hostingPage = AssociatedObject.FindParentPage();
            return ReferenceEquals(currentPage, hostingPage);
        }
    }
}
