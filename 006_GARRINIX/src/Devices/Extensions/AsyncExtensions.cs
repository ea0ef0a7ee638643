using System;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.Logging;

namespace GARRINIX
{
    /// <summary>
    /// Helpers for tasks that are started and not awaited, or awaited with a cancellation token.
    /// </summary>
    public static class AsyncExtensions
    {
        /// <summary>
        /// Lets the task run on without awaiting it; a fault is logged (when a logger is given)
        /// and observed, so it never goes unobserved. Returns the task.
        /// </summary>
        public static Task DoNotAwait(this Task task, ILogger logger = null, bool continueOnCapturedContext = false)
        {
            task.ContinueWith(t =>
                {
                    var exception = t.Exception?.GetBaseException();
                    logger?.Error(exception?.Message ?? "Task faulted", exception);
                }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted,
                continueOnCapturedContext && SynchronizationContext.Current != null
                    ? TaskScheduler.FromCurrentSynchronizationContext()
                    : TaskScheduler.Default);
            return task;
        }

        /// <summary>
        /// Awaits the task until it completes or the token is cancelled; cancellation throws
        /// <see cref="OperationCanceledException"/> and leaves the task running.
        /// </summary>
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task)
                    throw new OperationCanceledException(cancellationToken);
            }

            return await task.ConfigureAwait(false);
        }
    }
}
