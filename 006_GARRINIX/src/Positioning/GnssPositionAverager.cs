using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Devices;

namespace GARRINIX.Positioning
{
    /// <summary>
    /// Operates a GPS session for guided data collection, averaging very short-lived data.
    /// </summary>
    /// <remarks><para>In some cases the actual position may be datum to as much as ten feet (3m) east-west from the same reference point 
    /// observed on the ground at different times. This error can be inflated 50% or more if the amount of satellites considered by the GPS 
    /// triangulation is low.</para>
    /// <para>This type implements a short-lived session with the GPS device that allows for faster data collection while averaging
    /// an increased number of positional readings.</para>
    /// </remarks>
    public sealed class GnssPositionAverager : IDisposable
    {
        private readonly Stopwatch _averageTimer;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly IGnssPositionFilter _filter;
        private readonly IGeoLocationSession _session;

        private GnssPosition _average;

        private Task _averagingTask;

        private int _disposed;

        /// <summary>
        /// Replaced atomically because positions are added from the observable's callbacks while
        /// readers take snapshots.
        /// </summary>
        private ImmutableList<GnssPosition> _positions = ImmutableList<GnssPosition>.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPositionAverager"/> class.
        /// </summary>
        /// <param name="session">The <see cref="IGeoLocationSession"/> in which this averager will collect locations.</param>
        /// <param name="filter">An <see cref="IGnssPositionFilter"/> object to use to filter low quality positions before averaging, or null
        /// to use default filtering.</param>
        public GnssPositionAverager(IGeoLocationSession session, IGnssPositionFilter filter = null)
        {
            _session = session;
            _filter = filter;

            _cancellationTokenSource = new CancellationTokenSource();
            _averageTimer = new Stopwatch();

            // The timer and subscription start here, so collection covers the whole lifetime of
            // the instance.
            StartAveraging();
        }

        /// <summary>
        /// Gets the elapsed time this averaging session was active.
        /// </summary>
        public TimeSpan ElapsedAveragingTime => _averageTimer.Elapsed;

        /// <summary>
        /// Gets the list of positions that currently qualify for inclusion in the average function.
        /// </summary>
        public ImmutableList<GnssPosition> Positions => _positions;

        /// <summary>
        /// Completes averaging and returns the average position.
        /// </summary>
        /// <returns>A <see cref="Task"/> with the <see cref="GnssPosition.Average"/> of all
        /// qualifying positions.</returns>
        public async Task<GnssPosition> CompleteAveraging()
        {
            Task averagingTask = _averagingTask;

            _cancellationTokenSource?.Cancel();

            if (averagingTask != null)
            {
                try
                {
                    // Waiting lets the task compute _average before it is read.
                    await averagingTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Expected
                }
            }

            // Null when no position qualified, or when Dispose ran before the task finished.
            return _average;
        }

        private void AddPosition(GnssPosition position)
        {
            if (position == null)
            {
                return;
            }

            // A null filter accepts every non-null position.
            GnssPositionFilterResult result = _filter?.Filter(position) ?? GnssPositionFilterResult.Accepted;

            if (result.Rejected)
            {
                return;
            }

            ImmutableInterlocked.Update(ref _positions, p => p.Add(position));
        }

        private void StartAveraging()
        {
            _averageTimer.Restart();

            var observer = _session.PositionCaptured.Subscribe(AddPosition);

            _averagingTask = Task.Run(async () =>
            {
                // Disposing the subscription first stops new positions before the average is
                // taken.
                using (observer)
                {
                    try
                    {
                        await _cancellationTokenSource.Token.AwaitCancelled().ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }

                _averageTimer.Stop();

                // CompareExchange with equal values is an atomic read. After Dispose no average is
                // computed.
                if (Interlocked.CompareExchange(ref _disposed, 1, 1) != 0)
                {
                    return;
                }

                // With no positions _average stays null.
                if (_positions.Count > 0) 
                {
                    _average = GnssPosition.Average(_positions);
                }
            });
        }

        #region Implementation of IDisposable

        public void Dispose()
        {
            // Only the first call proceeds.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            try
            {
                _cancellationTokenSource?.Cancel();
                // Waits at most one second. The session is disposed even if the wait times out.
                _averagingTask.Wait(TimeSpan.FromSeconds(1));
                _session.Dispose();
            }
            catch
            {
                // Errors while shutting down the session are ignored
            }
        }

        #endregion Implementation of IDisposable
    }
}
