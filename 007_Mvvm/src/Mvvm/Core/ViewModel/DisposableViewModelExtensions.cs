/*
 * Hands a disposable to the view model's AddDisposable and returns that same object, so creation
 * and registration fit in one expression; a null argument throws ArgumentNullException.
 */
using System;
using System.Reactive.Disposables;

namespace Mvvm.Core.ViewModel
{
    public static class DisposableViewModelExtensions
    {
        public static T DisposeWith<T>(this T disposable, DorneBex.Mvvm.ViewModel.ViewModelBase viewModel)
            where T : IDisposable
        {
            if (disposable is null) throw new ArgumentNullException(nameof(disposable));
            if (viewModel is null) throw new ArgumentNullException(nameof(viewModel));

            viewModel.AddDisposable(disposable);
            return disposable;
        }
    }
}
