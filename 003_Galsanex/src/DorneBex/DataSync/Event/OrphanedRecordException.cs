using System;

namespace DorneBex.DataSync.Event
{
    /// <summary>
    /// A search met a record whose record type is gone; the user may then delete all records of
    /// that record type id.
    /// </summary>
    public class OrphanedRecordException : Exception
    {
        public OrphanedRecordException(string recordName, string recordTypeId, Exception? innerException = null)
            : base($"Record '{recordName}' has no record type '{recordTypeId}'", innerException)
        {
            RecordName = recordName;
            RecordTypeId = recordTypeId;
        }

        public string RecordName { get; }

        public string RecordTypeId { get; }
    }
}
