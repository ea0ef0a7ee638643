/*
 * Navigates to the template manager as the root screen. If it already is the root, the navigator
 * simply returns to root. Otherwise it goes home first and then shows a new template manager while
 * a progress indicator is displayed. It reports false if either navigation step fails.
 */
using System;
using System.Threading.Tasks;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel;

namespace Galsanex;

public static class ViewNavigatorExtensions
{
    public static async Task<bool> GoToTemplatesRoot(this IViewNavigation viewNavigation)
    {
        if (viewNavigation.GetRoot() is not TemplateManagerMessage)
        {
            if (!await viewNavigation.NavigateHome().ConfigureAwait(false)) return false;
            // The progress indicator is disposed only after Show completes.
            await using (await ProgressMessage.ShowAsync().ConfigureAwait(false))
            {
                var templateManagerRequest = new TemplateManagerMessage();
                await templateManagerRequest.Show().ConfigureAwait(false);
            }

            return true;
        }

        if (!await viewNavigation.GoToRoot().ConfigureAwait(false))
        {
            return false;
        }

        return true;
    }
}
