using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Threading;
using System.Timers;
using Xamarin.Essentials;

namespace Galsanex
{
    /// <summary>
    /// Provides a scheduler that executes work on the main UI Thread
    /// </summary>
    public class MainThreadScheduler : LocalScheduler
    {
        /// <summary>
        /// A shared default <see cref="MainThreadScheduler"/> instance
        /// </summary>
        public static readonly MainThreadScheduler Default = new MainThreadScheduler();

        /// <inheritdoc/>
        public override IDisposable Schedule<TState>(TState state, Func<IScheduler, TState, IDisposable> action)
        {
            if (action is null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // If the caller disposes before the main thread runs the work, the action is skipped.
            var disposable = new SingleAssignmentDisposable();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (!disposable.IsDisposed)
                {
                    disposable.Disposable = action(this, state);
                }
            });
            return disposable;
        }

        /// <inheritdoc/>
        public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            if (action is null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            TimeSpan dt = Scheduler.Normalize(dueTime);
            // Zero or negative delays run as soon as the main thread is free; anything longer
            // waits on a timer.
            return dt.Ticks == 0 ? Schedule(state, action) : ScheduleSlow(state, dt, action);
        }

        private IDisposable ScheduleSlow<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            var d = new MultipleAssignmentDisposable();
            // The timer fires once because AutoReset is off; only the scheduling of the action
            // crosses to the main thread.
            var timer = new System.Timers.Timer(dueTime.TotalMilliseconds);
            timer.Elapsed += (_, _) =>
                {
                    // Whichever of the timer callback and disposal takes the timer first owns it;
                    // the other one leaves the timer alone.
                    var t = Interlocked.Exchange(ref timer, null);
                    if (t is null) { return; }
                    try
                    {
                        MainThread.BeginInvokeOnMainThread(() => d.Disposable = action(this, state));
                    }
                    finally
                    {
                        t.Stop();
                    }
                };
            timer.AutoReset = false;
            timer.Enabled = true;
            d.Disposable = Disposable.Create(() =>
                {
                    // Swapping in a no-op action first keeps work from running if the timer had
                    // already elapsed and queued it on the main thread.
                    action = (_, _) => Disposable.Empty;
                    var t = Interlocked.Exchange(ref timer, null);
                    if (t is null) { return; }
                    t.Stop();
                });
            return d;
        }
    }
}
