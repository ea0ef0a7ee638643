/*
 * Coordinates sheet pages with the elements that respond to them. Each SheetPage carrying this
 * behavior forwards its Opening, Opened, Closing and Closed events to the static handlers below.
 * Those handlers update the shared _knownSheets list and the IsSheetOpen flag and, when the
 * navigation stack allows, pass the sheet to every registered SheetResponseBehavior. Responders
 * join and leave through AddResponder and RemoveResponder. The same instance also listens to
 * ScreenChangerHub preview requests, where it adjusts animations and closes its sheet when another
 * screen takes its place.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Mvvm.Core;
using Rg.Plugins.Popup.Pages;
using Galsanex.Views.Pages;
using Xamarin.Forms;
using static AsyncAwaitBestPractices.SafeFireAndForgetExtensions;

namespace Galsanex.Views.Behaviors
{
    /// <summary>
    /// Enables a single sheet to show up within a shell while the shell
    /// handles interaction between different popups and displays.
    /// The shell must manage different popups to be prepared to display multiple
    /// sheets.
    /// </summary>
    internal sealed class SheetInteractionBehavior : BindableBehavior<SheetPage>
    {
        /// <summary>
        /// Shared by all instances. Sheets are added on Opening or Opened and removed on Closing or
        /// Closed; ImmutableInterlocked.Update swaps the whole list atomically, so readers always
        /// see a consistent snapshot.
        /// </summary>
        private static ImmutableList<SheetPage> _knownSheets = ImmutableList<SheetPage>.Empty;

        /// <summary>
        /// Every attached SheetResponseBehavior, shared across all sheets. Each lifecycle handler
        /// notifies the whole list, and each responder decides through its own DoesSheetMatch
        /// whether the sheet concerns it.
        /// </summary>
        private static ImmutableList<SheetResponseBehavior> _responders = ImmutableList<SheetResponseBehavior>.Empty;

        public static async Task CloseSheet()
        {
            // Enumerates an immutable snapshot, newest sheet first, so the removals that
            // WhenClosing and WhenClosed make while each popup closes do not disturb the loop.
            // Sheets close one at a time, each awaited before the next.
            foreach (var sheet in _knownSheets.Reverse())
            {
                await PageNavigationBehavior.ClosePopup(sheet).ConfigureAwait(false);
            }
        }

        internal static void AddResponder(SheetResponseBehavior behavior)
        {
            ImmutableInterlocked.Update(ref _responders, r => r.Add(behavior));
        }

        internal static void RemoveResponder(SheetResponseBehavior behavior)
        {
            ImmutableInterlocked.Update(ref _responders, r => r.Remove(behavior));
        }

        private static async void WhenClosed(object sender, AsyncEventArgs e)
        {
            if (!(sender is SheetPage sheet))
            {
                return;
            }

            // Closing has normally removed the sheet already; ImmutableList.Remove returns the
            // list unchanged when the item is absent.
            ImmutableInterlocked.Update(ref _knownSheets, s => s.Remove(sheet));

            var navigator = PageNavigationBehavior.GetNavigator(sheet);
            if (navigator == null)
            {
                return;
            }

            // Only handle if no sheet remains.
            if (navigator.GetNavigationStack().Reverse().OfType<SheetPage>().Any())
            {
                return;
            }

            // Cleared only once the stack holds no SheetPage at all. For example, closing the
            // upper of two stacked sheets still leaves one SheetPage, so the flag stays true and
            // responders get no Closed call.
            IsSheetOpen = false;

            await e.HandleAsync(() => _responders.ForEachAsync(b => b.HandleClosedSheet(sheet)))
                .ConfigureAwait(false);
        }

        private static async void WhenClosing(object sender, AsyncEventArgs e)
        {
            if (!(sender is SheetPage sheet))
            {
                return;
            }

            ImmutableInterlocked.Update(ref _knownSheets, s => s.Remove(sheet));

            var navigator = PageNavigationBehavior.GetNavigator(sheet);
            if (navigator == null)
            {
                return;
            }

            // Only handle if we are the last active sheet.
            if (navigator.GetNavigationStack().Reverse().OfType<SheetPage>().Count() != 1)
            {
                return;
            }

            // Reached only when exactly one SheetPage is on the stack, the one closing, so
            // responders hear Closing only as the last sheet goes. With two sheets stacked the
            // count is 2 and no responder is told.
            await e.HandleAsync(() => _responders.ForEachAsync(b => b.HandleClosingSheet(sheet)))
                .ConfigureAwait(false);
        }

        private static async void WhenOpened(object sender, AsyncEventArgs e)
        {
            if (!(sender is SheetPage sheet))
            {
                return;
            }

            // Set before the navigator check, so it becomes true even for a sheet that has no
            // navigator.
            IsSheetOpen = true;

            // The Contains check keeps a sheet that raises both Opening and Opened from being
            // listed twice.
            ImmutableInterlocked.Update(ref _knownSheets, s => s.Contains(sheet) ? s : s.Add(sheet));

            var navigator = PageNavigationBehavior.GetNavigator(sheet);
            if (navigator == null)
            {
                return;
            }

            // Only handle if this is the first sheet or if we are using standard interaction.
            if (!(sheet.Interaction == SheetInteraction.Standard || navigator.GetNavigationStack().Reverse().OfType<SheetPage>().Count() == 1))
            {
                return;
            }

            // Runs when the sheet uses Standard interaction or is the only SheetPage on the stack.
            // A non-Standard sheet opened above another sheet counts 2 and is skipped.
            await e.HandleAsync(() => _responders.ForEachAsync(b => b.HandleOpenedSheet(sheet)))
                .ConfigureAwait(false);
        }

        public static bool IsSheetOpen { get; private set; }

        private static async void WhenOpening(object sender, AsyncEventArgs e)
        {
            if (!(sender is SheetPage sheet))
            {
                return;
            }

            IsSheetOpen = true;

            ImmutableInterlocked.Update(ref _knownSheets, s => s.Contains(sheet) ? s : s.Add(sheet));

            var navigator = PageNavigationBehavior.GetNavigator(sheet);
            if (navigator == null)
            {
                return;
            }

            // Only handle this if we use standard interaction OR our sheet is the topmost visible sheet.
            if (!(sheet.Interaction == SheetInteraction.Standard || !(navigator.CurrentPage is SheetPage)))
            {
                return;
            }

            // With the check above, responders miss Opening only when a non-Standard sheet opens
            // while the navigator's CurrentPage is a SheetPage. IsSheetOpen and _knownSheets are
            // updated in every case.
            await e.HandleAsync(() => _responders.ForEachAsync(b => b.HandleOpeningSheet(sheet)))
                .ConfigureAwait(false);
        }

        protected override void OnAttachedTo(SheetPage bindable)
        {
            base.OnAttachedTo(bindable);

            // The hub events are static, so every attached sheet sees every request. Each handler
            // first checks whether its own sheet is the navigator's current page.
            ScreenChangerHub.PreviewShowScreenRequested += WhenShowScreenRequested;
            ScreenChangerHub.PreviewHideScreenRequested += WhenHideScreenRequested;

            bindable.Opening += WhenOpening;
            bindable.Opened += WhenOpened;
            bindable.Closing += WhenClosing;
            bindable.Closed += WhenClosed;
        }

        protected override void OnDetachingFrom(SheetPage bindable)
        {
            // Unsubscribing here releases the static hub's reference to this instance.
            ScreenChangerHub.PreviewShowScreenRequested -= WhenShowScreenRequested;
            ScreenChangerHub.PreviewHideScreenRequested -= WhenHideScreenRequested;

            bindable.Opening -= WhenOpening;
            bindable.Opened -= WhenOpened;
            bindable.Closing -= WhenClosing;
            bindable.Closed -= WhenClosed;

            base.OnDetachingFrom(bindable);
        }

        /// <summary>
        /// Fixup the animation required to NoAnimation whenever a sheet is about to be hidden but
        /// a new sheet will be shown. This is done to avoid "animation clashes".
        /// </summary>
        private void WhenHideScreenRequested(object sender, PreviewScreenRequestEventArgs e)
        {
            if (!(AssociatedObject is SheetPage sheet))
            {
                return;
            }

            var navigator = PageNavigationBehavior.GetNavigator(sheet);
            if (navigator is null || navigator.CurrentPage != sheet)
            {
                return;
            }

            // Looks at the navigation stack's second entry. If it is also a sheet, the hide runs
            // without animation; otherwise the request's animation is reset to Original.
            var next = navigator.GetNavigationStack().Skip(1).FirstOrDefault();

            e.Request.Message.Animation = next is SheetPage ? AnimationType.NoAnimation : AnimationType.Original;
        }

        private async void WhenShowScreenRequested(object sender, PreviewScreenRequestEventArgs e)
        {
            // The { } pattern is only a null check, because AssociatedObject is already typed as
            // SheetPage.
            if (!(AssociatedObject is { } sheet))
            {
                return;
            }

            var navigator = PageNavigationBehavior.GetNavigator(sheet);
            // Unlike the hide handler, a missing navigator does not stop handling here;
            // HandleCloseOnNavigation then reads the stack through navigator?.
            if (navigator != null && navigator.CurrentPage != sheet)
            {
                return;
            }

            var route = PageRoutes.FindRouteForMessage(e.Request.Message);
            if (route is null)
            {
                return;
            }

            // Scenario: We open another sheet page over the current sheet. When the navigation finished,
            // we may need to close the current sheet as well. Otherwise, we would have multiple sheets on
            // top of each other.
            if (typeof(SheetPage).IsAssignableFrom(route.PageType))
            {
                var sheetInteraction = (e.Request.Message as ISheetMessage)?.SheetInteraction;
                // Animation is suppressed unless our sheet is non-Standard and the incoming
                // message explicitly asks for Modal. For example, a message that is not an
                // ISheetMessage yields null, which is not Modal, so the new sheet shows without
                // animation.
                if (sheet.Interaction == SheetInteraction.Standard ||
                    sheetInteraction != SheetInteraction.Modal)
                {
                    e.Request.Message.Animation = AnimationType.NoAnimation;
                }

                // Closing our sheet waits until the new page raises Showing. The handler then
                // restores the request's animation.
                e.Request.Message.Showing += HandleCloseOnNavigation;
                return;
            }

            // Scenario: We open a classic pop-up over an existing sheet. The sheet is left as it is.
            if (typeof(PopupPage).IsAssignableFrom(route.PageType))
            {
                // A plain popup stacks over the sheet, so nothing is hidden and no animation is
                // changed.
                return;
            }

            // For any other page type, the sheet's own screen message is hidden if it is still
            // showing. A view model that is not an IScreenViewModel, or a null message, skips this
            // step.
            var ourMessage = (sheet.BindingContext as IScreenViewModel)?.Message;
            if (!(ourMessage?.IsShowing ?? false))
            {
                return;
            }

            await e.HandleAsync(() => ourMessage.Hide()).ConfigureAwait(false);

            async void HandleCloseOnNavigation(object s, AsyncEventArgs args)
            {
                // Detaches itself first so it runs only once per request. It captures e, sheet and
                // navigator from the enclosing call.
                e.Request.Message.Showing -= HandleCloseOnNavigation;

                // The stack's last entry is the topmost page. It must be the sheet created for
                // this same request, matched through its completion message, before our sheet is
                // closed.
                var showingSheet = navigator?.GetNavigationStack().Reverse().FirstOrDefault();
                if (showingSheet is SheetPage sp)
                {
                    var completion = PageNavigationBehavior.GetCompletion(sp);
                    if (completion?.Message == e.Request.Message)
                    {
                        // A non-Standard sheet is closed only by another non-Standard sheet. For
                        // example, a Modal sheet under a new Standard sheet stays open.
                        if ((sheet.Interaction == SheetInteraction.Standard) ||
                            (sp.Interaction != SheetInteraction.Standard))
                        {
                            if (sheet.BindingContext is IScreenViewModel svm)
                            {
                                var message = svm.Message;

                                if (message?.IsShowing ?? false)
                                {
                                    // Our own message fades out instead of keeping the animation
                                    // it had before.
                                    svm.Message.Animation = AnimationType.Fade;
                                    await PageNavigationBehavior.ClosePopup(sheet).ConfigureAwait(false);
                                }
                            }
                        }
                    }
                }

                // Runs whether or not our sheet was closed, restoring the animation that
                // WhenShowScreenRequested may have changed.
                e.Request.Message.Animation = AnimationType.Original;
            }
        }
    }
}
