/*
 * Marks a mutable record's task done through its archived flag.
 */
using Galsanex.Storage.Model.Mutable;

namespace Galsanex.ViewModel;

public static class EditRecordExtensions
{
    public static void CompleteTask(this MutableRecord record, bool isComplete)
    {
        // Passing false un-archives the record.
        record.Archived = isComplete;
    }
}
