using System;

namespace Mvvm.Core
{
    /// <summary>
    /// Exposes methods for creating view models using the current MVVM framework's IoC/DI container.
    /// </summary>
    public interface IViewModelLocator
    {
        /// <summary>
        /// newInstance defaults to true. onCreateAction is optional and may be null.
        /// </summary>
        T GetFromKernel<T>(ViewContext context, bool newInstance = true, Func<T, ViewContext>? onCreateAction = null) where T : IDisposable;
        IDisposable GetFromKernel(Type viewModelType, ViewContext context, bool newInstance = true, Func<IDisposable, ViewContext>? onCreateAction = null);
        /// <summary>
        /// Returns the context a view model was created with.
        /// </summary>
        ViewContext GetViewContext(IDisposable viewModel);
        void Bind<T, T1>() where T : IDisposable where T1 : class, IDisposable, T;
    }
}
