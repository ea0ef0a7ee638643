/*
 * Polls a sync or async condition every spin period (50 ms by default) until it holds, the
 * deadline passes or the token is cancelled. The timeout overloads only build a cancellation
 * source for the deadline. The Func<bool> overloads wrap the condition in a completed task, and
 * every path ends in the last overload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galsanex
{
    /// <summary>
    /// Waits, without blocking a thread, until a condition holds. The result is false when the
    /// time runs out or the token is cancelled first.
    /// </summary>
    public static class AsyncSpinWait
    {
        private static readonly TimeSpan DefaultSpinPeriod = TimeSpan.FromMilliseconds(50);

        public static Task<bool> SpinUntil(Func<bool> condition, TimeSpan timeout, TimeSpan? spinPeriod = null) =>
            SpinUntil(() => Task.FromResult(condition()), timeout, spinPeriod);

        public static async Task<bool> SpinUntil(Func<Task<bool>> condition, TimeSpan timeout, TimeSpan? spinPeriod = null)
        {
            using var timeoutSource = new CancellationTokenSource(timeout);
            return await SpinUntil(condition, timeoutSource.Token, spinPeriod).ConfigureAwait(false);
        }

        public static Task<bool> SpinUntil(Func<bool> condition, CancellationToken cancellationToken, TimeSpan? spinPeriod = null) =>
            SpinUntil(() => Task.FromResult(condition()), cancellationToken, spinPeriod);

        public static async Task<bool> SpinUntil(Func<Task<bool>> condition, CancellationToken cancellationToken, TimeSpan? spinPeriod = null)
        {
            // The condition is checked before any delay, so a condition that already holds returns
            // true at once. Cancellation during the delay still gets one last check, so a
            // condition that became true at the deadline counts. With a 200 ms timeout and the
            // default period, the condition runs about five times.
            while (!await condition().ConfigureAwait(false))
            {
                if (cancellationToken.IsCancellationRequested) return false;
                try
                {
                    await Task.Delay(spinPeriod ?? DefaultSpinPeriod, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return await condition().ConfigureAwait(false);
                }
            }

            return true;
        }
    }
}
