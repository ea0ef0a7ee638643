/*
 * Describes a selection change on a cascading selection item: the old and new tri-state values,
 * what caused the change, and the item where it started. Handlers can add items to a list of
 * ignorable exemptions and can set HandlingTask to expose asynchronous work.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galsanex.ViewModel.Filtering
{
    public class SelectionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Stays null until the first AddIgnorableExceptions call, so IgnorableExemptions is null
        /// when nothing was added.
        /// </summary>
        private List<CascadingSelectionItem>? _ignorableExemptions;

        public SelectionChangedEventArgs(bool? oldValue, bool? newValue, SelectionChangeSource changeSource,
            CascadingSelectionItem originator)
        {
            OldValue = oldValue;
            NewValue = newValue;
            ChangeSource = changeSource;
            Originator = originator;
        }

        public bool? OldValue { get; }

        public bool? NewValue { get; }

        public SelectionChangeSource ChangeSource { get; }

        public CascadingSelectionItem Originator { get; }

        public IReadOnlyList<CascadingSelectionItem>? IgnorableExemptions => _ignorableExemptions;

        public Task? HandlingTask { get; set; }

        public void AddIgnorableExceptions(IEnumerable<CascadingSelectionItem> ignorableExemptions)
        {
            // Later calls append to the same list, so exemptions from several handlers add up.
            _ignorableExemptions ??= new List<CascadingSelectionItem>();
            _ignorableExemptions.AddRange(ignorableExemptions);
        }
    }
}
