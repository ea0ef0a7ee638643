/*
 * Tracks one outstanding receiver command and lets callers await its DeviceCommandResult through a
 * pooled, reusable IValueTaskSource instead of a new Task. Each handler rents a CommandCompletion
 * and wraps it in a CommandAwaiter, so awaiting the handler resumes when TryComplete or
 * TrySetException is called. Replies go to the delegate supplied at construction, which decides
 * when to complete. EnableTimeout arms a timer that first asks the command for an extended wait,
 * then fails the completion with a TimeoutException and invokes the timeout callback. Dispose
 * resets the completion and returns it to the pool, after which completion calls do nothing.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using Microsoft.Extensions.ObjectPool;

namespace GARRINIX.Devices;

// This class can be an awaitable and await, thereby enabling 0-alloc awaiting of cached completions.
public partial class CommandHandler : IDisposable
{
    /// <summary>
    /// Built once in the constructor and bound to the completion's version at that moment.
    /// </summary>
    private readonly CommandAwaiter _awaiter;
    /// <summary>
    /// Set to null under _completionLock on Dispose, so completions arriving later from timer or
    /// reply threads become no-ops instead of reaching an instance that is back in the pool.
    /// </summary>
    private CommandCompletion? _completion;
    private readonly object _completionLock = new();
    private readonly Action<CommandHandler, ReceiverReplyArgs>? _handler;
    private readonly ILogger _logger;
    private readonly Action<CommandHandler>? _onTimeout;

    private CancellationTokenSource? _cancellationTokenSource;

    internal CommandHandler(
        ReceiverCommand command,
        ILogger logger,
        Action<CommandHandler>? onTimeout,
        Action<CommandHandler, ReceiverReplyArgs>? handler)
    {
        Command = command;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _onTimeout = onTimeout;
        _handler = handler;

        // The awaiter captures the completion's current Version here, so it only observes the
        // outcome set for this version.
        _completion = CommandCompletion.Get();
        _awaiter = new CommandAwaiter(_completion);
        Result = new DeviceCommandResult(command.CommandId);
    }

    public ReceiverCommand Command { get; }

    public DeviceCommandResult Result { get; }

    public void Dispose()
    {
        // The pending timeout is stopped before the completion is released.
        _cancellationTokenSource?.Dispose();
        lock (_completionLock)
        {
            // Reset returns the completion to the shared pool; clearing the field keeps later
            // TryComplete or TrySetException calls from reaching it.
            _completion?.Reset();
            _completion = null;
        }
    }

    /// <summary>
    ///     Enable the timeout for the command handler.
    /// </summary>
    /// <param name="timeoutOffset">The latency of the connection</param>
    public void EnableTimeout(TimeSpan? timeoutOffset)
    {
        // stop any previous timeouts
        _cancellationTokenSource?.Dispose();

        // and replace with a new one
        _cancellationTokenSource = new CancellationTokenSource(Command.Timeout + timeoutOffset.GetValueOrDefault());
        // When the timer expires, TryCancel runs; the delay is the command's Timeout plus the
        // optional offset, e.g. 2 s plus 300 ms gives 2.3 s.
        _cancellationTokenSource.Token.Register(TryCancel);
    }

    /// <summary>
    /// Makes the handler itself awaitable; every call returns the same awaiter instance.
    /// </summary>
    public CommandAwaiter GetAwaiter()
    {
        return _awaiter;
    }

    public void HandleReply(ReceiverReplyArgs reply)
    {
        // All parsing and completion decisions live in the delegate passed at construction; with
        // no delegate, replies are ignored.
        _handler?.Invoke(this, reply);
    }

    public void TryComplete()
    {
        // Result is marked complete before the awaiter is released; only the first outcome reaches
        // the awaiter, because CommandCompletion swallows the exception a second set raises.
        Result.Complete(false);
        lock (_completionLock)
        {
            _completion?.TryComplete(Result);
        }
    }

    public void TrySetException(Exception exception)
    {
        Result?.Complete(exception, false);
        lock (_completionLock)
        {
            _completion?.TrySetException(exception);
        }
    }

    private void TryCancel()
    {
        //send an empty reply, and see if we can wait for the extended timeout.  If still nothing, we timeout
        var replyArgs = new ReceiverReplyArgs(string.Empty, TimeSpan.Zero, _logger);
        // The command receives an empty reply and returns how much longer to wait; a positive span
        // arms a fresh timer that fails the command when it expires, while zero or negative fails
        // it immediately, and in both cases the timeout callback runs after the exception is set.
        var extendedTimeout = Command.OnTimeout(replyArgs);
        if (extendedTimeout.TotalMilliseconds > 0.0)
        {
            // The new registration sets the exception directly without calling OnTimeout again, so
            // each EnableTimeout allows at most one extension.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = new CancellationTokenSource(extendedTimeout);
            _cancellationTokenSource.Token.Register(() =>
            {
                TrySetException(CreateTimeoutException());
                _onTimeout?.Invoke(this);
            });
            return;
        }

        TrySetException(CreateTimeoutException());
        _onTimeout?.Invoke(this);
    }

    private Exception CreateTimeoutException()
    {
        return new TimeoutException($"Command {Command.CommandId} timed out waiting for a reply");
    }

    /// <summary>
    /// Pooled IValueTaskSource backed by ManualResetValueTaskSourceCore; continuations run
    /// asynchronously, so completing while holding _completionLock queues the awaiting code instead
    /// of running it inline.
    /// </summary>
    internal class CommandCompletion : IValueTaskSource<DeviceCommandResult>
    {
        // we want a resusable, custom completion source, so need to create a cached pool of completions.   Since this does
        // a lot of object creation and command parsing, make sure we have a decent objectPool size
        private static readonly ObjectPool<CommandCompletion> CompletionPool =
            new DefaultObjectPool<CommandCompletion>(new DefaultPooledObjectPolicy<CommandCompletion>(), 256);

        /// <summary>
        /// Mutable struct held in a non-readonly field so SetResult and Reset act on the stored
        /// value rather than a copy.
        /// </summary>
        private ManualResetValueTaskSourceCore<DeviceCommandResult> _taskSource = new()
            { RunContinuationsAsynchronously = true };

        /// <summary>
        /// Token that a ValueTask built on this completion must present; it changes on each Reset.
        /// </summary>
        public short Version => _taskSource.Version;

        public static CommandCompletion Get()
        {
            return CompletionPool.Get();
        }

        public ValueTaskSourceStatus GetStatus(short token)
        {
            return _taskSource.GetStatus(token);
        }

        public void OnCompleted(Action<object?> continuation, object? state, short token,
            ValueTaskSourceOnCompletedFlags flags)
        {
            _taskSource.OnCompleted(continuation, state, token, flags);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerHidden]
        public DeviceCommandResult GetResult(short token)
        {
            return _taskSource.GetResult(token);
        }


        /// <summary>
        /// SetResult throws InvalidOperationException when an outcome is already set; swallowing it
        /// makes completion first-wins.
        /// </summary>
        public void TryComplete(DeviceCommandResult value)
        {
            try
            {
                _taskSource.SetResult(value);
            }
            catch (InvalidOperationException)
            {
                //ignore
            }
        }

        public void TrySetException(Exception exception)
        {
            try
            {
                _taskSource.SetException(exception);
            }
            catch (InvalidOperationException)
            {
                //ignore
            }
        }

        /// <summary>
        /// Reset bumps Version, invalidating awaiters built on the old one, then the instance goes
        /// back to the pool, which retains up to 256 instances for later handlers.
        /// </summary>
        public void Reset()
        {
            _taskSource.Reset();
            CompletionPool.Return(this);
        }
    }

    public sealed partial class CommandAwaiter : INotifyCompletion
    {
        private readonly ValueTaskAwaiter<DeviceCommandResult> _awaiter;

        internal CommandAwaiter(CommandCompletion completion)
        {
            // The ValueTask is built once here, tied to the version current at construction.
            _awaiter =
                new ValueTask<DeviceCommandResult>(completion, completion.Version).GetAwaiter();
        }

        /// <summary>
        /// Returning itself lets a CommandAwaiter also be awaited directly.
        /// </summary>
        public CommandAwaiter GetAwaiter()
        {
            return this;
        }

        public bool IsCompleted => _awaiter.IsCompleted;

        public DeviceCommandResult GetResult() => _awaiter.GetResult();

        public void OnCompleted(Action continuation) => _awaiter.OnCompleted(continuation);
    }
}
