using System;
using System.Collections.Generic;

namespace Galsanex.Storage;

public class SyncCompletedEventArgs : SimpleAsyncEventArgs
{
    /// <summary>
    /// TableChanges maps each table name to an int count. Error is null when the sync finished
    /// without an exception.
    /// </summary>
    public SyncCompletedEventArgs(IReadOnlyDictionary<string, int> tableChanges, Exception? error = null)
    {
        TableChanges = tableChanges;
        Error = error;
    }

    public IReadOnlyDictionary<string, int> TableChanges { get; }
    public Exception? Error { get; }

    /// <summary>
    /// Attachments whose lost upload this sync recovered; 0 when none were.
    /// </summary>
    public int RecoveredAttachmentCount { get; init; }
}
