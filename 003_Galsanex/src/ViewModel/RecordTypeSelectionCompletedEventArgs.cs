using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using System.ComponentModel;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// Event args that communicate the a selection has been completed and a form
    /// should be switched. Accounts for the fact that a custom If-Handler can
    /// also manually handle cancelling.
    /// </summary>
    public class RecordTypeSelectionCompletedEventArgs : HandledEventArgs
    {
        /// <summary>
        /// Handled comes from HandledEventArgs; a handler sets it to signal that it has already
        /// dealt with the selection.
        /// </summary>
        public RecordTypeSelectionCompletedEventArgs(RecordType selectedRecordType, bool isNewRecordType)
        {
            SelectedRecordType = selectedRecordType;
            IsNewRecordType = isNewRecordType;
        }

        /// <summary>
        /// Declared nullable, but the constructor assigns whatever value it is given.
        /// </summary>
        public RecordType? SelectedRecordType { get; }

        /// <summary>
        /// Whether the selected option is a form type that needs to be created
        /// </summary>
        public bool IsNewRecordType { get; }
    }
}
