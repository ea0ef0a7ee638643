/*
 * Adds a disposable to a CompositeDisposable and returns the same instance, so it can be
 * registered inline where it is created.
 */
using System;
using System.Reactive.Disposables;

namespace Mvvm.Core
{
    public static class DisposableExtensions
    {
        public static T DisposeWith<T>(this T disposable, CompositeDisposable compositeDisposable) where T : IDisposable
        {
            // Both arguments are checked before anything is added, so a null never enters the
            // composite.
            if (disposable is null) throw new ArgumentNullException(nameof(disposable));
            if (compositeDisposable is null) throw new ArgumentNullException(nameof(compositeDisposable));

            compositeDisposable.Add(disposable);

            return disposable;
        }
    }
}
