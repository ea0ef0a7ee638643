// Stand-in for AsyncAwaitBestPractices (SafeFireAndForget): runs a task without awaiting it and
// hands any exception to the handlers instead of losing it.
namespace AsyncAwaitBestPractices;

public static class SafeFireAndForgetExtensions
{
    static Action<Exception>? _defaultExceptionHandler;
    static bool _shouldAlwaysRethrowException;

    /// <summary>Sets whether an exception is thrown again after the handlers ran (default: no).</summary>
    public static void Initialize(bool shouldAlwaysRethrowException = false) =>
        _shouldAlwaysRethrowException = shouldAlwaysRethrowException;

    /// <summary>Handler that receives every exception of a fire-and-forget task, before the per-call one.</summary>
    public static void SetDefaultExceptionHandling(Action<Exception> onException) =>
        _defaultExceptionHandler = onException ?? throw new ArgumentNullException(nameof(onException));

    public static void SafeFireAndForget(this Task task, Action<Exception>? onException = null, bool continueOnCapturedContext = false) =>
        HandleSafeFireAndForget(task, continueOnCapturedContext, onException);

    static async void HandleSafeFireAndForget(Task task, bool continueOnCapturedContext, Action<Exception>? onException)
    {
        try
        {
            await task.ConfigureAwait(continueOnCapturedContext);
        }
        catch (Exception ex)
        {
            _defaultExceptionHandler?.Invoke(ex);
            onException?.Invoke(ex);
            if (_shouldAlwaysRethrowException)
                throw;
        }
    }
}
