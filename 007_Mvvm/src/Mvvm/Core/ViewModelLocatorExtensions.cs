using System;

namespace Mvvm.Core
{
    public static class ViewModelLocatorExtensions
    {
        /// <summary>
        /// A view model from the container. Without a context the application context is used, and
        /// unless a new instance is asked for, the one already made there is returned.
        /// </summary>
        public static T GetViewModel<T>(this IViewModelLocator locator, ViewContext? context = null, bool newInstance = false, Func<T, ViewContext>? onCreateAction = null)
            where T : IDisposable
        {
            return locator.GetFromKernel(context ?? ViewContext.Application, newInstance, onCreateAction);
        }
    }
}
