using System;
using System.Reactive.Disposables;
using System.Threading;

namespace Galsanex.ViewModel.Map;

/// <summary>
///     Helper utility for dealing with keeping track of the `Loading` state of a view model.
/// </summary>
public sealed class LoadingHelper
{
    /// <summary>
    /// Counts nested loading scopes; Interlocked keeps it correct when scopes open and close on
    /// different threads.
    /// </summary>
    private int _loadingCount;

    /// <summary>
    ///     Returns <see langword="true"/> if the helper is marked as loading.
    /// </summary>
    public bool Loading => _loadingCount > 0;

    /// <summary>
    ///     Enables the loading mode of the helper, used like normal variable scopes within a using statement.
    ///     When the returned <see cref="IDisposable"/> instance is disposed, the helper will be taken out
    ///     of the loading state (if it was the only loading scope currently registered).
    /// </summary>
    public IDisposable EnableLoading()
    {
        // The event fires only on the transition from 0 to 1, so nested scopes do not raise it
        // again.
        if (Interlocked.Increment(ref _loadingCount) == 1)
        {
            LoadingChanged?.Invoke(this, EventArgs.Empty);
        }

        // Disposing the same returned object twice decrements only once, as Disposable.Create runs
        // its action a single time.
        return Disposable.Create(() =>
        {
            if (Interlocked.Decrement(ref _loadingCount) == 0)
            {
                LoadingChanged?.Invoke(this, EventArgs.Empty);
            }
        });
    }

    /// <summary>
    ///     Fired when the <see cref="Loading"/> property is changed as a result of the number of nested
    ///     loading scope dropping to or from 0 (zero).
    /// </summary>
    public event EventHandler? LoadingChanged;
}
