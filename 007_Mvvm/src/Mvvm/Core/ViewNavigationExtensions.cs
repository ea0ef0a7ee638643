using System.Linq;
using System.Threading.Tasks;
using static System.Windows.Input.CommandExtensions;

namespace Mvvm.Core
{
    public static class ViewNavigationExtensions
    {
        /// <summary>
        /// Navigates to the previous page, if there were any.
        /// </summary>
        /// <returns>
        /// Returns whether or not it was successful navigating to the previous page.
        /// </returns>
        public static async Task<bool> GoBack(this IViewNavigation viewNavigation)
        {
            // With fewer than two screens there is nothing to return to.
            if (viewNavigation.Stack.Count < 2)
                return false;

            var topMessage = viewNavigation.CurrentScreen;
            await viewNavigation.NavigateBackCommand.ExecuteAsync().ConfigureAwait(false);

            // Success means CurrentScreen changed. A back command that runs but leaves the same
            // screen counts as a failure.
            if (topMessage == viewNavigation.CurrentScreen)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the root view model that was set as from the stack history.
        /// </summary>
        /// <returns>
        /// Returns the view model at the root of the screen stack.
        /// </returns>
        public static ScreenChangeMessage GetRoot(this IViewNavigation viewNavigation)
            => viewNavigation.Stack.FirstOrDefault();

        /// <summary>
        /// Gets whether or not the view model is set to the original root (not nested or pushed).
        /// </summary>
        /// <returns>
        /// Returns whether or not this view model is at the root.
        /// </returns>
        public static bool IsAtRoot(this IViewNavigation viewNavigation)
            => viewNavigation.Stack.Count == 1;

        /// <summary>
        /// Pops view models from the nested stack until the view model is the root again.
        /// </summary>
        /// <returns>
        /// Returns whether or not the root was reached, if it wasn't the root then it returns false.
        /// </returns>
        public static async Task<bool> GoToRoot(this IViewNavigation viewNavigation)
        {
            // An empty stack is not at root, but the loop below then never runs, so the method
            // still returns true.
            if (viewNavigation.IsAtRoot())
                return true;

            // Every step must succeed. Stopping at the first failure keeps a screen that won't pop
            // from looping forever.
            while (viewNavigation.Stack.Count > 1)
            {
                var result = await viewNavigation.GoBack().ConfigureAwait(false);
                if (!result)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
