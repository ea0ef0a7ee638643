using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace Mvvm.Core
{
    /// <summary>
    /// Allow splitting progress between different operations. It can be applied as single progress in the main UI
    /// </summary>
    public sealed class ProgressSplitter : IDisposable
    {
        /// <summary>
        /// Latest progress per split ID. Each ID is created by Split with 0% and replaced on every
        /// update from that operation.
        /// </summary>
        private readonly ConcurrentDictionary<int, Progress> _progresses = new ConcurrentDictionary<int, Progress>();
        private readonly ConcurrentDictionary<int, ProgressStatusEntry> _statuses = new ConcurrentDictionary<int, ProgressStatusEntry>();
        private readonly IProgressNotifier _progressNotifier;
        /// <summary>
        /// Weight per split ID. The sum of these is kept in _totalWeight and used to normalise each
        /// share.
        /// </summary>
        private readonly ConcurrentDictionary<int, double> _weights = new ConcurrentDictionary<int, double>();
        private int _id;
        private double _totalWeight;
        private int _disposed;
        private int _allowSplit;

        /// <summary>
        /// Default constructor class
        /// </summary>
        /// <param name="progressNotifier">External notifier for progress changes</param>
        public ProgressSplitter(IProgressNotifier progressNotifier) => _progressNotifier = progressNotifier;

        /// <summary>
        /// Split progress in a weighted way, all splitted progress is available in the final progress.
        /// </summary>
        /// <param name="weight">Determine the weight of the operation against the over all progress. Weight must be greater than 0</param>
        /// <returns>New progress linked to the splitter based</returns>
        public IProgressNotifier Split(double? weight = null)
        {
            weight ??= 1.0;
            if (weight <= 0) throw new ArgumentException("Split progress weight must be greater than 0");

            // The ID is taken before the check below, so a rejected split still uses up a number.
            var id = Interlocked.Increment(ref _id);
            if (Interlocked.CompareExchange(ref _allowSplit, 0, 0) != 0)
                throw new InvalidOperationException("Progress cannot be split after receiving progress");

            _weights.AddOrUpdate(id, weight.Value, (_, __) => weight.Value);
            // A new operation starts at 0%, so adding a split lowers the combined percentage until
            // that operation reports.
            _progresses.AddOrUpdate(id, Progress.Determinate(0), (_, __) => Progress.Determinate(0));
            // Every weight ever split is kept in the total; nothing is ever subtracted from it.
            _totalWeight += weight.Value;

            // The returned notifier only forwards to this splitter under this ID, so callers never
            // see the ID.
            return new IdProgressNotifier(this, id);
        }

        /// <summary>
        /// Update progress with given ID to the provided value
        /// </summary>
        /// <param name="id">Unique progress ID given by the split method</param>
        /// <param name="progress">Progress information</param>
        private void UpdateProgress(int id, Progress progress)
        {
            Interlocked.Exchange(ref _allowSplit, 1);
            _progresses.AddOrUpdate(id, progress, (_, __) => progress);
            // Weighted mean of all operations. With weights 1 and 3 at 50% and 100%, the sum is
            // 50*0.25 + 100*0.75 = 87.5.
            var sum = _progresses.Select(p =>
                {
                    // An ID with no recorded weight adds nothing to the sum instead of throwing.
                    if (!_weights.TryGetValue(p.Key, out var weight)) weight = 0;
                    // A null progress or null percentage counts as 0.
                    return (double)(p.Value?.ProgressPercentage ?? 0) * (weight / _totalWeight);
                }
            ).Sum();

            // The cast truncates and the value is clamped to 0..100, so 87.5 is reported as 87.
            var value = Progress.Determinate((int) Math.Max(0, Math.Min(sum, 100)));

            // After Dispose, late updates from operations still report 100% so the indicator
            // cannot move backwards.
            if (Interlocked.CompareExchange(ref _disposed, 1, 1) == 1) value = Progress.Determinate(100);

            _progressNotifier.UpdateProgress(value);
        }

        /// <summary>
        /// Update status with given ID to the provided value
        /// </summary>
        /// <param name="id">Unique progress ID given by the split method</param>
        /// <param name="status">Current progress status</param>
        private void UpdateStatus(int id, string status)
        {
            // The timestamp records when this operation last reported, and picks which status is
            // shown.
            _statuses.AddOrUpdate(id, _ => new ProgressStatusEntry {Status = status, Timestamp = DateTime.Now},
                (_, entry) =>
                {
                    entry.Status = status;
                    entry.Timestamp = DateTime.Now;
                    return entry;
                });

            // The newest non-empty status from any operation wins. An empty status from one
            // operation lets an older status from another show again.
            var currentStatus = _statuses
                                .Where(s => !string.IsNullOrEmpty(s.Value.Status))
                                .OrderByDescending(s => s.Value.Timestamp)
                                .Select(s => s.Value.Status)
                                .FirstOrDefault();

            // After Dispose, the status stays cleared even if an operation keeps reporting.
            if (Interlocked.CompareExchange(ref _disposed, 1, 1) == 1) currentStatus = string.Empty;
            _progressNotifier.UpdateStatus(currentStatus);
        }

        public void Dispose()
        {
            // Exchange makes Dispose run once. Repeated calls do not notify again.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _progressNotifier.UpdateStatus(string.Empty);
            _progressNotifier.UpdateProgress(Progress.Determinate(100));
        }

        private sealed class ProgressStatusEntry
        {
            public string Status { get; set; }
            public DateTime Timestamp { get; set; }
        }

        private sealed class IdProgressNotifier : IProgressNotifier
        {
            private readonly int _id;
            private readonly ProgressSplitter _splitter;

            public IdProgressNotifier(ProgressSplitter splitter, int id) =>
                (_splitter, _id) = (splitter ?? throw new ArgumentNullException(nameof(splitter)), id);

            public void UpdateProgress(Progress progress) => _splitter.UpdateProgress(_id, progress);

            public void UpdateStatus(string status) => _splitter.UpdateStatus(_id, status);
        }
    }
}
