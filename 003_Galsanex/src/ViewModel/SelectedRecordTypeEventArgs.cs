/*
 * Event arguments carrying a selected record type and a flag for whether it is a new form type,
 * built on HandledEventArgs.
 */
using Galsanex.Storage.Model;

namespace Galsanex.ViewModel {
    public class SelectedRecordTypeEventArgs : HandledEventArgs {
        public SelectedRecordTypeEventArgs(RecordType selectedRecordType, bool isNewFormType) {
            SelectedRecordType = selectedRecordType;
            IsNewFormType = isNewFormType;
        }

        public RecordType SelectedRecordType { get; }

        public bool IsNewFormType { get; }
    }
}
