/*
 * Fans each progress and status update out to a fixed list of notifiers, calling them in the order
 * they were passed in.
 */
using System.Collections.Generic;

namespace Mvvm.Core
{
    public sealed class CompositeProgressNotifier : IProgressNotifier
    {
        private readonly IReadOnlyList<IProgressNotifier> _notifiers;

        /// <summary>
        /// The params array is kept as the list itself, so passing no notifiers gives an empty list
        /// and both updates do nothing.
        /// </summary>
        public CompositeProgressNotifier(params IProgressNotifier[] notifiers)
            => _notifiers = notifiers;

        public void UpdateProgress(Progress progress)
        {
            // If a notifier throws, the ones after it are not called for this update.
            foreach (var notifier in _notifiers)
                notifier.UpdateProgress(progress);
        }

        public void UpdateStatus(string status)
        {
            foreach (var notifier in _notifiers)
                notifier.UpdateStatus(status);
        }
    }
}
