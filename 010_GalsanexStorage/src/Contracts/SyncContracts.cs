using System.Net.Http;
using Galsanex.Storage.Model;
using Galsanex.Storage.Template;
using Galsanex.Storage.CloudSync;
using Microsoft.Datasync.Client.Offline;

namespace Galsanex.Storage
{
    /// <summary>
    /// Raised when pushing changes to the service failed for some items.
    /// </summary>
    public class SyncFailedEventArgs : SimpleAsyncEventArgs
    {
        public SyncFailedEventArgs(IReadOnlyList<SyncError> failures)
        {
            Failures = failures;
        }

        public IReadOnlyList<SyncError> Failures { get; }

        /// <summary>
        /// Set by a handler that dealt with the failures.
        /// </summary>
        public bool Handled { get; set; }
    }

    /// <summary>
    /// A storage that synchronises with the project service.
    /// </summary>
    public interface ISynchronizableDataStorage : IDataStorage
    {
        Uri ServiceUri { get; }
        long PendingPushOperations { get; }
        long? PendingPullOperations { get; }
        long PendingAttachmentPushOperations { get; }
        bool SyncInProgress { get; }
        TimeSpan LastSync { get; }

        event EventHandler<SyncCompletedEventArgs> SyncCompleted;
        event EventHandler SyncStateChanged;
        event EventHandler<SyncFailedEventArgs> SyncFailed;
        event EventHandler<PreviewHttpRequestEventArgs> PreviewHttpRequest;

        Task SynchronizeAsync();
        Task SynchronizeAsync(CancellationToken token);
        Task PullTable<T>() where T : GalsanexData;
        Task Push();
        Task Push(CancellationToken token);
        void UpdateSyncingPaused(bool syncingPaused);
        bool SyncingPaused { get; set; }
        bool HasPendingPushData { get; }

        /// <summary>
        /// The service keeps refusing the project's credentials, so syncs are held back until the
        /// account is authorized again.
        /// </summary>
        bool CloudAuthorizationRequired { get; }
        Task PushAttachments(bool deleteLocalCopyAfterUpload);
        Task PullTemplateAsync();
        Task<long> GetPendingPullCount(CancellationToken token);
        Task Reinitialize();
    }

    /// <summary>
    /// An item whose push failed: the service's error and how the storage classified it.
    /// </summary>
    public class SyncError
    {
        public SyncError(string itemId, TableOperationError error, HandleSyncErrorResult result, ISynchronizableDataStorage storage)
        {
            ItemId = itemId;
            Error = error;
            Result = result;
            Storage = storage;
        }

        public string ItemId { get; }

        public TableOperationError Error { get; }

        public HandleSyncErrorResult Result { get; }

        public ISynchronizableDataStorage Storage { get; }

        /// <summary>
        /// Whether the push may go on past this failure.
        /// </summary>
        public bool ContinuePush => Result?.AllowPushContinuation ?? false;

        /// <summary>
        /// Why the push of the item failed, as the storage worked it out; null when it gave no reason.
        /// </summary>
        public string Message => Result?.FatalErrorMessage;

        /// <summary>
        /// Drops the queued operation and the local item with foreign keys off, as rows that still
        /// point at the item would otherwise block its deletion.
        /// </summary>
        public async Task SafeCancelAndDiscardItemAsync()
        {
            var dataStorage = Storage as DataStorage;
            dataStorage?.SwitchForeignKeys(false);
            try
            {
                await Error.CancelAndDiscardItemAsync().ConfigureAwait(false);
            }
            finally
            {
                dataStorage?.SwitchForeignKeys(true);
            }
        }
    }
}
