/*
 * Lets synchronous event handlers register async work that the code raising the event can await. A
 * handler calls HandleAsync on the args; this takes a deferral that raises a countdown, runs the
 * handler, records any exception and then releases the deferral. The raiser (InvokeAsync or
 * AsyncEvent.Invoke) calls the delegate, then awaits WaitForHandlers. That call finishes when the
 * countdown reaches zero and rethrows the errors it collected. HandleAsync must be called while
 * the delegate is running, because work started after the wait has begun is not awaited.
 */
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace System
{
    public class AsyncEventArgs : EventArgs
    {
        /// <summary>
        /// Counts the HandleAsync calls that are still running on this args instance.
        /// </summary>
        readonly DeferralManager _deferrals = new DeferralManager();
        /// <summary>
        /// The list is swapped atomically, so handlers that fail at the same time on different
        /// threads all keep their exceptions.
        /// </summary>
        ImmutableList<Exception> _errors = ImmutableList<Exception>.Empty;

        /// <summary>
        /// The deferral is taken before the handler's first await, so a call made during event
        /// dispatch is counted before the raiser starts waiting. Exceptions are stored rather than
        /// thrown, so the returned task itself always completes normally.
        /// </summary>
        public async Task HandleAsync(Func<Task> handler)
        {
            using (_deferrals.GetDeferral())
            {
                try
                {
                    await handler().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Update retries its compare-and-swap until it succeeds, so no concurrent Add
                    // is lost.
                    ImmutableInterlocked.Update(ref _errors, errors => errors.Add(e));
                }
            }
        }

        /// <summary>
        /// Waits for every deferral taken so far, then reports the collected errors.
        /// </summary>
        internal async Task WaitForHandlers()
        {
            await _deferrals.WaitForDeferralsAsync().ConfigureAwait(false);

            // No errors returns normally. One error is rethrown with its original stack trace. Two
            // or more are wrapped together in an AggregateException.
            switch (_errors.Count)
            {
                case 0:
                    return;
                case 1:
                    ExceptionDispatchInfo.Capture(_errors[0]).Throw();
                    break;
                default:
                    throw new AggregateException(_errors);
            }
        }

        /// <summary>
        /// Emulates WindowsRuntime.Foundation.Deferral behavior in pure .NET.
        /// </summary>
        sealed class DeferralManager
        {
            readonly object _mutex;

            readonly ManagedDeferralSource _source;

            /// <summary>
            /// Created on the first deferral; if no handler took one, it stays null and waiting
            /// completes at once.
            /// </summary>
            AsyncCountdownEvent _ce;

            public DeferralManager()
            {
                _source = new ManagedDeferralSource(this);
                _mutex = new object();
            }

            /// <summary>
            /// The lock stops two first-time callers from each creating their own countdown and
            /// losing one count.
            /// </summary>
            void IncrementCount()
            {
                lock (_mutex)
                {
                    if (_ce == null)
                    {
                        // Starts at 1 because creating it stands for the deferral being taken
                        // right now.
                        _ce = new AsyncCountdownEvent(1);
                    }
                    else
                    {
                        _ce.AddCount();
                    }
                }
            }

            void DecrementCount()
            {
                if (_ce == null)
                {
                    // Releasing with no deferral ever taken is a usage error, not a silent no-op.
                    throw new InvalidOperationException($"You must call {nameof(IncrementCount)} before calling {nameof(DecrementCount)}.");
                }

                _ce.Signal();
            }

            /// <summary>
            /// Example: two handlers take deferrals and the count is 2; one finishes and it drops
            /// to 1; the other finishes, it reaches 0 and the returned task completes.
            /// </summary>
            public Task WaitForDeferralsAsync()
            {
                lock (_mutex)
                {
                    if (_ce == null)
                    {
                        return Task.CompletedTask;
                    }
                    else
                    {
                        // Returns the event's current task, which stays pending until the count
                        // next reaches zero.
                        return _ce.WaitAsync();
                    }
                }
            }

            public IDisposable GetDeferral()
            {
                // Callers pair this with using, so the count is released even when the handler
                // throws.
                return _source.GetDeferral();
            }

            sealed class ManagedDeferralSource
            {
                readonly DeferralManager _manager;

                public ManagedDeferralSource(DeferralManager manager)
                {
                    _manager = manager;
                }

                public IDisposable GetDeferral()
                {
                    // The count is raised before the disposable exists, so there is no gap in
                    // which a waiter could see zero.
                    _manager.IncrementCount();

                    return new Deferral(_manager);
                }

                /// <summary>
                /// Each Dispose call signals the countdown once.
                /// </summary>
                sealed class Deferral : IDisposable
                {
                    readonly DeferralManager _manager;

                    public Deferral(DeferralManager manager) => _manager = manager ?? throw new ArgumentNullException(nameof(manager));

                    public void Dispose()
                    {
                        _manager.DecrementCount();
                    }
                }
            }
        }

        /// <summary>
        /// Manual reset event that allows <code>Task</code>-based waiting.
        /// </summary>
        sealed class AsyncManualResetEvent
        {
            readonly object _mutex;
            /// <summary>
            /// Replaced on Reset, so waiters already holding the old completed task are not
            /// affected.
            /// </summary>
            TaskCompletionSource<bool> _tcs;

            /// <summary>
            /// Creates the event; can specify whether or not to be set initially.
            /// </summary>
            /// <param name="set">Whether or not to set initially.</param>
            public AsyncManualResetEvent(bool set)
            {
                _mutex = new object();
                _tcs = new TaskCompletionSource<bool>();

                // Created already set, so WaitAsync returns a completed task.
                if (set)
                    _tcs.TrySetResult(true);
            }

            /// <summary>
            /// Creates a <see cref="Task"/> that completes when the event is set.
            /// </summary>
            public Task WaitAsync()
            {
                lock (_mutex)
                    return _tcs.Task;
            }

            /// <summary>
            /// Resets the event.
            /// </summary>
            public void Reset()
            {
                lock (_mutex)
                {
                    // A new source is made only when the current one has completed; resetting an
                    // unset event keeps pending waiters on the same task.
                    if (_tcs.Task.IsCompleted)
                        _tcs = new TaskCompletionSource<bool>();
                }
            }

            /// <summary>
            /// Sets the event.
            /// </summary>
            public void Set()
            {
                // TrySetResult makes repeated Set calls harmless.
                lock (_mutex)
                    _tcs.TrySetResult(true);
            }
        }

        /// <summary>
        /// A count paired with a manual-reset event that is set when the count reaches zero and
        /// reset when it leaves zero.
        /// </summary>
        sealed class AsyncCountdownEvent
        {
            readonly AsyncManualResetEvent _mre;
            long _count;

            /// <summary>
            /// Constructs a countdown event with the specified initial count.
            /// </summary>
            /// <param name="count">The initial count for the countdown event.</param>
            public AsyncCountdownEvent(long count)
            {
                // A zero starting count means there is nothing to wait for, so the event starts
                // set.
                _mre = new AsyncManualResetEvent(count == 0);
                _count = count;
            }

            public Task WaitAsync() => _mre.WaitAsync();

            /// <param name="difference">The value to add to the current count.</param>
            /// <param name="add">Whether to increment or decrement.</param>
            /// <exception cref="OverflowException">An error occurred; an arithmetic operation resulted in an overflow or underflow.</exception>
            void ModifyCount(long difference, bool add)
            {
                // A zero change cannot cross zero, so nothing needs updating.
                if (difference == 0)
                    return;

                lock (_mre)
                {
                    var countOld = _count;

                    if (add)
                        _count = checked(_count + difference);
                    else
                        _count = checked(_count - difference);

                    // Leaving zero, for example going from 0 to 1 after an earlier round finished,
                    // resets the event so new waiters block again.
                    if (countOld == 0)
                    {
                        _mre.Reset(); // not yet completed, need to wait
                        return;
                    }

                    // Reaching zero releases every waiter holding the current task.
                    if (_count == 0)
                    {
                        _mre.Set(); // complete, no need to wait
                        return;
                    }

                    if ((countOld < 0 && _count > 0) || (countOld > 0 && _count < 0)) // overflow
                    {
                        _mre.Set();
                        _mre.Reset();
                        return;
                    }
                }
            }

            /// <param name="addCount">The amount by which to increase the count.</param>
            /// <exception cref="OverflowException">Incrementing by <paramref name="addCount"/> would cause the count to overflow.</exception>
            void AddCount(long addCount) => ModifyCount(addCount, true);

            /// <summary>
            /// Increments the <see cref="AsyncCountdownEvent"/>.
            /// </summary>
            /// <exception cref="OverflowException">The count would overflow.</exception>
            public void AddCount() => AddCount(1);


            /// <param name="signalCount">The number of signals to take from the count.</param>
            void Signal(long signalCount) => ModifyCount(signalCount, false);

            /// <summary>
            /// Decrements the <see cref="AsyncCountdownEvent"/> by one.
            /// </summary>
            public void Signal() => Signal(1);
        }
    }

    public static class AsyncEventExtensions
    {
        /// <summary>
        /// No subscribers means there is nothing to wait for. A synchronous exception from a
        /// subscriber is held back so that async work already started by earlier subscribers is
        /// still awaited before anything is thrown.
        /// </summary>
        public static Task InvokeAsync<T>(this EventHandler<T> @event, object sender, T eventArgs) where T : AsyncEventArgs
        {
            if (@event is null)
                return Task.CompletedTask;

            Exception invokeError = null;
            try
            {
                @event(sender, eventArgs);
            }
            catch (Exception e)
            {
                invokeError = e;
            }

            return AsyncEvent.WaitForHandlers(eventArgs, invokeError);
        }

        /// <summary>
        /// Creates fresh args when none are given, so callers that don't inspect them can omit
        /// them.
        /// </summary>
        public static Task InvokeAsync(this EventHandler<AsyncEventArgs> @event, object sender, AsyncEventArgs eventArgs = null)
        {
            if (@event is null)
                return Task.CompletedTask;

            Exception invokeError = null;
            if (eventArgs is null) eventArgs = new AsyncEventArgs();
            try
            {
                @event(sender, eventArgs);
            }
            catch (Exception e)
            {
                invokeError = e;
            }

            return AsyncEvent.WaitForHandlers(eventArgs, invokeError);
        }

        /// <summary>
        /// Plain EventHandler subscribers receive the args typed as EventArgs and must cast them to
        /// reach HandleAsync.
        /// </summary>
        public static Task InvokeAsync(this EventHandler @event, object sender, AsyncEventArgs eventArgs = null)
        {
            if (@event is null)
                return Task.CompletedTask;

            Exception invokeError = null;
            if (eventArgs is null) eventArgs = new AsyncEventArgs();
            try
            {
                @event(sender, eventArgs);
            }
            catch (Exception e)
            {
                invokeError = e;
            }

            return AsyncEvent.WaitForHandlers(eventArgs, invokeError);
        }
    }

    public static class AsyncEvent
    {
        /// <summary>
        /// The invoker is expected to raise the event with the given args; its synchronous
        /// exception is combined with handler errors as in WaitForHandlers.
        /// </summary>
        public static Task Invoke<T>(T eventArgs, Action<T> invoker) where T : AsyncEventArgs
        {
            if (eventArgs is null)
                throw new ArgumentNullException("eventArgs");

            if (invoker is null)
                throw new ArgumentNullException(nameof(invoker));

            Exception invokeError = null;
            try
            {
                invoker(eventArgs);
            }
            catch (Exception e)
            {
                invokeError = e;
            }

            return WaitForHandlers(eventArgs, invokeError);
        }

        /// <summary>
        /// With no invoke error, handler errors come out just as the args report them. With only an
        /// invoke error, it is rethrown with its original stack. With both, an AggregateException
        /// holds the invoke error followed by the handler exception, which may itself be an
        /// AggregateException.
        /// </summary>
        public static async Task WaitForHandlers<T>(T eventArgs, Exception invokeError = null) where T : AsyncEventArgs
        {
            if (invokeError is null)
            {
                await eventArgs.WaitForHandlers().ConfigureAwait(false);
            }
            else
            {
                Exception handlerErrors = null;

                try
                {
                    await eventArgs.WaitForHandlers().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    handlerErrors = e;
                }

                if (handlerErrors is null)
                    ExceptionDispatchInfo.Capture(invokeError).Throw();
                else
                    throw new AggregateException(
                        invokeError,
                        handlerErrors
                    );
            }
        }
    }
}
