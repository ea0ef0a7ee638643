using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Immutable;
using AsyncAwaitBestPractices;
using DorneBex.Mvvm.ViewModel;

namespace Mvvm.Core.ViewModel
{
    /// <summary>
    /// Aggregates progress together from all sources of notifications to provide a single progress interface.
    /// </summary>
    public sealed class ProgressMessageAggregator
    {
        private readonly Func<Progress, Task> _progressHandler;
        private readonly SemaphoreSlim _progressLock = new SemaphoreSlim(1, 1);
        private ImmutableList<ProgressMessage> _messages = ImmutableList<ProgressMessage>.Empty;

        /// <summary>
        /// Constructs the aggregator
        /// </summary>
        /// <param name="progressHandler">The method to use to notify someone when the progress changes</param>
        public ProgressMessageAggregator(Func<Progress, Task> progressHandler)
        {
            _progressHandler = progressHandler ?? throw new ArgumentNullException(nameof(progressHandler));
        }

        /// <summary>
        /// Attaches a message to the aggregator
        /// </summary>
        /// <param name="progressMessage">The progress message to attach</param>
        /// <returns>The task to await</returns>
        public async Task AttachProgress(ProgressMessage progressMessage)
        {
            // The message is added before subscribing to Hidden, so a hide that fires in between
            // still finds it in the list to remove.
            ImmutableInterlocked.Update(ref _messages, messages => messages.Add(progressMessage));
            progressMessage.Hidden += WhenHidden;
            // If the message was hidden before the handler was attached, Hidden will not fire
            // again, so it is removed here and never aggregated.
            if (progressMessage.HasBeenHidden)
            {
                ImmutableInterlocked.Update(ref _messages, messages => messages.Remove(progressMessage)); 
                return;
            }

            progressMessage.ProgressChanged += WhenIndividualProgressChanges;
            await AggregateProgress().ConfigureAwait(false);
        }

        /// <summary>
        /// Forces a refresh of the aggregation
        /// </summary>
        public void Refresh() { Task.Run(AggregateProgress).SafeFireAndForget(); }

        /// <summary>
        /// All aggregation runs under one lock, so handler calls never overlap and reports reach
        /// the handler one at a time.
        /// </summary>
        private async Task AggregateProgress()
        {
            await _progressLock.WaitAsync();
            try
            {
                // Works on one snapshot of the immutable list, so concurrent attach or detach does
                // not change the set mid-calculation.
                var messages = _messages;
                if (messages.Count == 0)
                {
                    // An empty list reports null, which tells the handler that nothing is in
                    // progress.
                    await _progressHandler(null).ConfigureAwait(false);
                    return;
                }

                // One indeterminate message makes the whole figure indeterminate, since no
                // meaningful average exists.
                if (messages.Any(m => m.Indeterminant))
                {
                    await _progressHandler(Progress.Indeterminate).ConfigureAwait(false);
                    return;
                }

                var staleMessages = new List<ProgressMessage>();
                var progress = messages.Aggregate((Sum: 0, Count: 0), (accumulator, message) =>
                {
                    // Only showing or requested messages count; the others are collected and
                    // detached after reporting.
                    if (message.IsShowing || message.IsShowRequested)
                    {
                        return (accumulator.Sum + message.Progress.ProgressPercentage, accumulator.Count + 1);
                    }

                    staleMessages.Add(message);
                    return accumulator;
                });

                // Integer average of the counted messages, for example 40 and 75 give 57. If every
                // message was stale, Count is zero and null is reported, as for an empty list.
                await _progressHandler(progress.Count == 0 ? null : Progress.Determinate((int)((double)progress.Sum / progress.Count))).ConfigureAwait(false);
                staleMessages.ForEach(DetachProgressMessage);

            }
            finally
            {
                _progressLock.Release();
            }
        }

        public void DetachProgressMessage(ProgressMessage progressMessage)
        {
            progressMessage.Hidden -= WhenHidden;
            ImmutableInterlocked.Update(ref _messages, messages => messages.Remove(progressMessage));
        }

        /// <summary>
        /// Async void because it is an event handler; the aggregation is passed to HandleAsync so
        /// the raiser can await it.
        /// </summary>
        private async void WhenHidden(object sender, AsyncEventArgs e)
        {
            if (!(sender is ProgressMessage message)) { return; }

            DetachProgressMessage(message);
            await e.HandleAsync(AggregateProgress).ConfigureAwait(false);
        }

        /// <summary>
        /// Progress events are handed to the thread pool so the raiser is not blocked while the
        /// lock is held.
        /// </summary>
        private void WhenIndividualProgressChanges(object sender, ProgressChangedEventArgs e) { Task.Run(AggregateProgress).SafeFireAndForget(); }
    }
}
