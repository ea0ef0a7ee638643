using System;
using System.Diagnostics;

namespace GARRINIX.Devices.Commands
{
    /// <summary>
    /// Outcome of one sent command. The stopwatch starts at construction, so CompletionTime is
    /// measured from creation rather than from when the command was sent.
    /// </summary>
    public class DeviceCommandResult : IDeviceCommandResult, IDisposable
    {
        private bool _hasErrorDecision;
        private bool _isComplete;
        protected object Locker { get; } = new object();
        private readonly Stopwatch _stopWatch = new Stopwatch();

        protected internal DeviceCommandResult()
        {
            _stopWatch.Start();
        }

        public DeviceCommandResult(string commandId) : this()
        {
            CommandId = commandId;
        }

        /// <summary>
        ///     Gets a value indicating whether this instance should abort the queue.
        /// </summary>
        public bool Abort { get; private set; }

        /// <summary>
        ///     True if the command has been disposed
        /// </summary>
        public bool Disposed { get; private set; }

        /// <summary>
        ///     The response
        /// </summary>
        public string Response { get; set; }

        /// <summary>
        ///     Gets the identifier of the command.
        /// </summary>
        public string CommandId { get; set; }

        /// <summary>
        ///     Gets the exception.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether this instance has error decision.
        /// </summary>
        public bool HasErrorDecision
        {
            get
            {
                lock (Locker)
                {
                    return _hasErrorDecision;
                }
            }
            private set
            {
                lock (Locker)
                {
                    _hasErrorDecision = value;
                }
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is complete.
        /// </summary>
        public bool IsComplete
        {
            get { return _isComplete; }
            private set
            {
                lock (Locker)
                {
                    _isComplete = value;
                }
            }
        }

        /// <summary>
        ///     Gets a value indicating whether this instance should retry.
        /// </summary>
        public bool Retry { get; private set; }

        /// <summary>
        ///     The command is pending and we're waiting for the response
        /// </summary>
        public bool IsPending { get; internal set; }

        /// <summary>
        ///     The amount of time it took to complete the command
        /// </summary>
        public TimeSpan? CompletionTime { get; private set; }

        /// <summary>
        ///     Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            lock (Locker)
            {
                Dispose(true);
            }
        }

        /// <summary>
        ///     Completes this instance.
        /// </summary>
        public virtual void Complete(bool completedSynchronously)
        {
            // Only the first completion records CompletionTime. Later Complete calls keep the
            // first measurement.
            if (!CompletionTime.HasValue)
            {
                CompletionTime = _stopWatch.Elapsed;
            }

            lock (Locker)
            {
                IsComplete = true;
                // Success also sets HasErrorDecision, so no Decide call is needed afterwards.
                HasErrorDecision = true;
            }
        }

        /// <summary>
        ///     Completes with failure.
        /// </summary>
        public void Complete(Exception exception,
            bool completedSynchronously)
        {
            if (!CompletionTime.HasValue)
            {
               CompletionTime = _stopWatch.Elapsed;
            }

            // Failure leaves HasErrorDecision as it is, so one of the Decide methods has to settle
            // it.
            lock (Locker)
            {
                IsComplete = true;
                Exception = exception;
            }
        }

        /// <summary>
        ///     Decide to abort the command queue.
        /// </summary>
        public void DecideToAbort()
        {
            // Every Decide method sets all three flags together under the lock, so the last call
            // wins.
            lock (Locker)
            {
                HasErrorDecision = true;
                Retry = false;
                Abort = true;
            }
        }

        /// <summary>
        ///     Decide to ignore the error.
        /// </summary>
        public void DecideToIgnore()
        {
            lock (Locker)
            {
                HasErrorDecision = true;
                Retry = false;
                Abort = false;
            }
        }

        /// <summary>
        ///     Decide to retry this command.
        /// </summary>
        public void DecideToRetry()
        {
            lock (Locker)
            {
                HasErrorDecision = true;
                Retry = true;
                Abort = false;
            }
        }


        /// <summary>
        /// Monitor locks are reentrant, so taking Locker again while Dispose() holds it does not
        /// block. Only the first disposal stops the stopwatch.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (Locker)
            {
                if (disposing && !Disposed)
                {
                    Disposed = true;
                    _stopWatch.Stop();
                }
            }
        }
    }
}
