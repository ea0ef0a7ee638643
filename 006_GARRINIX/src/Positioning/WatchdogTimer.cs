using System;
using System.Threading;
using System.Threading.Tasks;

namespace GARRINIX.Positioning
{
    /// <summary>
    /// Calls back when it has not been reset for the timeout, and again after every further
    /// timeout without a reset. Reset after Dispose throws ObjectDisposedException.
    /// </summary>
    public sealed class WatchdogTimer : IDisposable
    {
        private readonly TimeSpan _timeout;
        private readonly Timer _timer;

        private WatchdogTimer(TimeSpan timeout, Func<Task> onTimeout)
        {
            _timeout = timeout;
            _timer = new Timer(_ => onTimeout(), null, timeout, timeout);
        }

        public static WatchdogTimer Start(TimeSpan timeout, Action onTimeout)
        {
            return new WatchdogTimer(timeout, () =>
            {
                onTimeout();
                return Task.CompletedTask;
            });
        }

        public static WatchdogTimer Start(TimeSpan timeout, Func<Task> onTimeout)
        {
            return new WatchdogTimer(timeout, onTimeout);
        }

        /// <summary>
        /// Starts the timeout over.
        /// </summary>
        public void Reset()
        {
            _timer.Change(_timeout, _timeout);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
