using LorroMex.Logging;

namespace System.Threading.Tasks;

/// <summary>
/// Waiting on tasks for a bounded time, on cancellation, or not at all.
/// </summary>
public static class TaskWaitExtensions
{
    /// <summary>
    /// Completes when the task completes or when the timeout has passed, whichever comes first.
    /// A timeout ends the wait quietly and leaves the task running; a task that finished in time
    /// passes on its exception or cancellation.
    /// </summary>
    public static async Task WithTimeout(this Task task, TimeSpan timeout)
    {
        var finished = await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false);
        if (ReferenceEquals(finished, task))
        {
            await task.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lets the task run on without waiting for it; a failure is logged (when a logger is given)
    /// instead of going unobserved. Cancellation is not an error.
    /// </summary>
    public static async void DoNotAwait(this Task task, ILogger logger = null, bool continueOnCapturedContext = true)
    {
        try
        {
            await task.ConfigureAwait(continueOnCapturedContext);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            logger?.Error("A task that was not awaited failed", e);
        }
    }

    /// <summary>
    /// A task that ends, as cancelled, when the token is cancelled.
    /// </summary>
    public static Task AwaitCancelled(this CancellationToken cancellationToken)
    {
        return Task.Delay(Timeout.Infinite, cancellationToken);
    }
}
