/*
 * Reports whether closing a page causes a reshow. This is true unless the completion carries a
 * Result message or the page has DisableReshowOnDisappeared set.
 */
using System;
using Xamarin.Forms;

namespace Galsanex
{
    public static class PageExtensions
    {
        public static bool PageCloseCausesReshow(this Page page, NavigationCompletion? completion)
        {
            // A completion with no message also counts as a reshow, because the null Type differs
            // from Result.
            var closePageCausesReshow = completion is null || completion.Message?.Type != Mvvm.Core.ScreenRequestType.Result;

            return closePageCausesReshow && !PageNavigationBehavior.GetDisableReshowOnDisappeared(page);
        }
    }
}
