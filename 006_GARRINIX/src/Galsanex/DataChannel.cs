/*
 * Wraps a System.Threading.Channels channel with a single background read loop that passes each
 * item to an async handler, one at a time and in write order. The factory picks bounded
 * drop-oldest or unbounded storage. Both set SingleReader, because the read loop is the only
 * reader. Writers call TryWrite. Dispose completes the writer and cancels the loop; DisposeAsync
 * also waits for the loop to end and then releases the token source.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Galsanex
{
    /// <summary>
    /// Creates <see cref="DataChannel{T}"/>s.
    /// </summary>
    public static class DataChannel
    {
        /// <summary>
        /// A channel holding at most <paramref name="capacity"/> items; when full, the oldest
        /// item is dropped (and disposed when it is disposable).
        /// </summary>
        public static DataChannel<T> CreateBoundedWithDropOldest<T>(int capacity,
            Func<T, CancellationToken, Task> handler, Action<Exception> errorHandler = null,
            bool singleWriter = false, bool continueOnCapturedContext = false)
        {
            // With DropOldest, a write to a full channel still succeeds by evicting the oldest
            // item. With capacity 2 holding A and B, writing C leaves B and C and hands A to the
            // dropped-item callback below.
            var options = new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = singleWriter
            };
            return new DataChannel<T>(Channel.CreateBounded<T>(options, item => (item as IDisposable)?.Dispose()),
                handler, errorHandler, continueOnCapturedContext);
        }

        public static DataChannel<T> CreateUnbounded<T>(Func<T, CancellationToken, Task> handler,
            Action<Exception> errorHandler = null, bool singleWriter = false, bool continueOnCapturedContext = false)
        {
            var options = new UnboundedChannelOptions { SingleReader = true, SingleWriter = singleWriter };
            return new DataChannel<T>(Channel.CreateUnbounded<T>(options), handler, errorHandler,
                continueOnCapturedContext);
        }
    }

    /// <summary>
    /// A queue whose items are handed, one at a time and in order, to a handler running in the
    /// background. A handler error goes to the error handler and the next item is handled.
    /// Disposing stops taking items and cancels the handler's token.
    /// </summary>
    public sealed class DataChannel<T> : IDisposable, IAsyncDisposable
    {
        private readonly Channel<T> _channel;
        private readonly Func<T, CancellationToken, Task> _handler;
        private readonly Action<Exception> _errorHandler;
        private readonly bool _continueOnCapturedContext;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly Task _readLoop;

        internal DataChannel(Channel<T> channel, Func<T, CancellationToken, Task> handler,
            Action<Exception> errorHandler, bool continueOnCapturedContext)
        {
            _channel = channel;
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            _errorHandler = errorHandler;
            _continueOnCapturedContext = continueOnCapturedContext;
            // With continueOnCapturedContext, the loop starts on the constructing thread and
            // resumes on its captured context; otherwise it runs on the thread pool.
            _readLoop = continueOnCapturedContext ? ReadLoop() : Task.Run(ReadLoop);
        }

        /// <summary>
        /// False once Dispose has completed the writer; neither an unbounded nor a drop-oldest
        /// channel refuses a write before that.
        /// </summary>
        public bool TryWrite(T item) => _channel.Writer.TryWrite(item);

        private async Task ReadLoop()
        {
            var token = _cancellation.Token;
            try
            {
                // WaitToReadAsync returns false when the writer is completed and the queue is
                // drained, which ends the loop; cancellation makes it throw instead.
                while (await _channel.Reader.WaitToReadAsync(token).ConfigureAwait(_continueOnCapturedContext))
                {
                    while (_channel.Reader.TryRead(out var item))
                    {
                        try
                        {
                            // Only a cancellation exception seen while this channel's token is
                            // cancelled leaves the loop. Any other exception, including
                            // cancellations from other tokens, goes to the error handler, or is
                            // dropped when there is none, and reading goes on.
                            await _handler(item, token).ConfigureAwait(_continueOnCapturedContext);
                        }
                        catch (Exception e) when (!(e is OperationCanceledException && token.IsCancellationRequested))
                        {
                            _errorHandler?.Invoke(e);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }

        public void Dispose()
        {
            _channel.Writer.TryComplete();
            // Items still queued can reach the handler after this, but only with a cancelled
            // token.
            _cancellation.Cancel();
        }

        public async ValueTask DisposeAsync()
        {
            Dispose();
            // Waits for the loop to end, so the token source is not disposed while the handler may
            // still hold its token.
            await _readLoop.ConfigureAwait(false);
            _cancellation.Dispose();
        }
    }
}
