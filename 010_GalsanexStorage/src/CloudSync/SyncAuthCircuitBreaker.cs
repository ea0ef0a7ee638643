using System.Diagnostics;

namespace DorneBex.DataSync.CloudSync
{
    /// <summary>
    /// Stops a project's syncs while its authorization keeps failing: after 3 failures in a row the
    /// breaker opens and syncs are skipped for 20 seconds (the licensing settings'
    /// DefaultExceptionsAllowedBeforeBreaking and DefaultDurationOfBreakInSecond). Once the break
    /// has passed one more attempt is let through; a failure opens it again at once, a success
    /// closes it.
    /// </summary>
    public class SyncAuthCircuitBreaker
    {
        private const int ExceptionsAllowedBeforeBreaking = 3;
        private static readonly TimeSpan DurationOfBreak = TimeSpan.FromSeconds(20);

        private readonly object _lock = new();
        private readonly Stopwatch _sinceLastFailure = new();
        private int _consecutiveFailures;

        public bool IsOpen
        {
            get
            {
                lock (_lock)
                    return _consecutiveFailures >= ExceptionsAllowedBeforeBreaking && _sinceLastFailure.Elapsed < DurationOfBreak;
            }
        }

        public void RecordFailure()
        {
            lock (_lock)
            {
                _consecutiveFailures++;
                _sinceLastFailure.Restart();
            }
        }

        /// <summary>
        /// A success and a reset both close the breaker and clear the failure count.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _consecutiveFailures = 0;
                _sinceLastFailure.Reset();
            }
        }
    }
}
