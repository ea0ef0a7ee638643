/*
 * Event arguments carrying a record type selector message that handlers may mark handled.
 */
using System.ComponentModel;

namespace Galsanex.ViewModel
{
    public class PreviewRecordTypeSelectorEventArgs(RecordTypeSelectorMessage msg) : HandledEventArgs
    {
        public RecordTypeSelectorMessage Msg { get; set; } = msg;
    }
}
