using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Offline.Queue;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Datasync.Client.Query.Linq.Nodes;
using Newtonsoft.Json.Linq;
using Galsanex.Backend.Contracts;
using Galsanex.Storage.CloudSync;
using DorneBex.DataSync.CloudSync;
using Galsanex.Storage.Exceptions;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;

namespace Galsanex.Storage
{
    public class SynchronizableDataStorage : DataStorage, ISynchronizableDataStorage, IBlobStorageClient
    {
        /// <inheritdoc />
        public event EventHandler<SyncFailedEventArgs> SyncFailed;

        /// <inheritdoc />
        public event EventHandler<SyncCompletedEventArgs> SyncCompleted;

        /// <inheritdoc />
        public event EventHandler SyncStateChanged;
        private long? _pendingPullOperations;
        //Forward the http events in this class
        public event EventHandler<PreviewHttpRequestEventArgs> PreviewHttpRequest;

        private readonly ConcurrentDictionary<string, PullSyncInfo> _pullSyncChanges =
            new ConcurrentDictionary<string, PullSyncInfo>();

        private readonly SemaphoreSlim _syncLock = new SemaphoreSlim(1);
        private readonly Stopwatch _syncTimer = new Stopwatch();
        private long _lastPendingPush;

        private IGalsanexAuthorizationTokenProvider _authorizationTokenProvider;

        private readonly List<string> templateTableNames = new List<string>
            { "galsanex_user", "galsanex_record_type", "galsanex_trait", "galsanex_record_type_trait", "galsanex_template_data" };

        private CancellationTokenSource _syncTokenSource;

        private IBlobStorageClient _blobStorageClient;

        private readonly Dictionary<Type, IOfflineTable> _offlineTables = new Dictionary<Type, IOfflineTable>();

        /// <summary>
        /// The storage class cannot retry a push without creating a circular push error causing infinite push errors in some scenarios.
        /// This counter prevents that scenario. In the case where a push error is encountered, each object being tested to push
        /// is tracked in this dictionary so the retry can be attempted before throwing an exception.
        /// </summary>
        private Dictionary<string, int> _pushItemRetryTracker = new Dictionary<string, int>();
        private PendingPullTrackingService _pendingPullTrackingClient;
        private readonly Dictionary<AuthClient, ProjectAuthorizationDelegatingHandler> _authClientHandlers = new Dictionary<AuthClient, ProjectAuthorizationDelegatingHandler>();
        private long _pendingPushAttachments;
        private bool _syncingPaused;
        private SyncAuthCircuitBreaker _authCircuitBreaker;

        public SynchronizableDataStorage(IDebugLogger logger) : base(logger)
        {
        }

        /// <summary>
        /// Timespan representing the amount of time since the last successful sync.
        /// </summary>
        public TimeSpan LastSync
        {
            // MaxValue stands for "never synced". WaitToSync compares against one minute, so a
            // timer that is not running never counts as a recent sync.
            get => !_syncTimer.IsRunning
                ? TimeSpan.MaxValue
                : _syncTimer.Elapsed;
        }

        /// <summary>
        /// Flag representing whether or not a sync is in progress to prevent other processes from interfering.
        /// </summary>
        public bool SyncInProgress
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns the number of attachments to be pushed. Pushing these may take several minutes and must complete before a form can be closed.
        /// </summary>
        public long PendingAttachmentPushOperations
        {
            get => _pendingPushAttachments;
        }

        /// <summary>
        /// Returns the number of operations that need to be pushed up to the cloud.
        /// </summary>
        public long PendingPushOperations
        {
            get => DataSyncClient?.PendingOperations ?? 0;
        }

        /// <summary>
        /// The nullable number of items pending in the cloud vs the local storage.
        /// </summary>
        public long? PendingPullOperations
        {
            get
            {
                if (!IsInitialized)
                {
                    return 0;
                }

                // The per-table estimate replaces the raw count only when it is positive. Each
                // table reports TotalPending minus the items already stored locally, and a table
                // with one or fewer pending counts as zero. For example, tables at (10 pending, 4
                // stored) and (1 pending, 0 stored) give 6 + 0 = 6.
                if (_pullSyncChanges.Count > 0 && _pendingPullOperations > 0)
                {
                    //need to handle a nasty bug that would get stuck in the cloud if the diff number of pending operations is used
                    //in that case, just report the difference
                    var val = _pullSyncChanges.Values.Select(p => Math.Max(0,p.TotalPending <= 1 ? 0: p.TotalPending - p.LocalChangeCount)).Sum();
                    // A sum of zero falls through to the raw count, so the value reported is never
                    // zero merely because every table rounded down.
                    if (val > 0)
                    {
                        return val;
                    }
                }
                
                // This is null when there is no count yet, as opposed to zero, which means a count
                // was taken and nothing is pending.
                return _pendingPullOperations;
            }
            private set
            {
                // The event is raised only on a real change, because every pull step sets this
                // value repeatedly.
                if (value != _pendingPullOperations)
                {
                    _pendingPullOperations = value;
                    RaiseSyncStateChanged();
                }
            }
        }


        /// <inheritdoc cref="DataStorage.Insert{T}"/>
        public override async Task Insert<T>(T data)
        {
            await base.Insert(data);
            if (data.EntityType == GalsanexDataType.Attachment)
            {
                await InvalidatePendingPushAttachments();
            }
        }

        /// <inheritdoc />
        public Task SynchronizeAsync()
        {
            return SynchronizeAsync(true, true, false, true);
        }

        /// <inheritdoc />
        public Task SynchronizeAsync(CancellationToken token)
        {
            return SynchronizeAsync(true, true, false, true, token);
        }

        /// <inheritdoc />
        public Task Push()
        {
            return SynchronizeAsync(true, false, false, true);
        }

        /// <inheritdoc />
        public Task Push(CancellationToken token)
        {
            return SynchronizeAsync(true, false, false, true, token);
        }

        /// <inheritdoc />
        public Task PullTemplateAsync()
        {
            return SynchronizeAsync(false, true, true, true);
        }

        /// <inheritdoc />
        public void UpdateSyncingPaused(bool syncingPaused)
        {
            Logger.Info(syncingPaused ? "Pausing cloud syncs." : "Resuming cloud syncs");
            _syncingPaused = syncingPaused;
        }

        /// <inheritdoc />
        public bool SyncingPaused
        {
            get => _syncingPaused;
            set => UpdateSyncingPaused(value);
        }

        /// <summary>
        /// True while records or attachments are waiting to be pushed.
        /// </summary>
        public bool HasPendingPushData => PendingPushOperations + PendingAttachmentPushOperations > 0;

        /// <inheritdoc />
        public bool CloudAuthorizationRequired => _authCircuitBreaker?.IsOpen == true;

        /// <inheritdoc />
        public async Task Reinitialize()
        {
            Logger.Warn("Re-initializing " + ActiveDatabaseName);
            await SoftReopen();
        }

        protected override void CloseDataSyncClient()
        {
            base.CloseDataSyncClient();
            if (_authClientHandlers.TryGetValue(AuthClient.DataSyncClient, out var handler) && !handler.IsDisposed)
            {
                Logger.Debug("Disposing Data sync auth client");
                handler.Dispose();
            }
            _authClientHandlers.Remove(AuthClient.DataSyncClient);
        }

        /// <summary>
        /// Synchronize this datastore with the project database in the cloud.
        /// </summary>
        /// <param name="push">If push is <c>true</c>, pending operations in the local storage will be pushed to the cloud</param>
        /// <param name="pull">If pull is <c>true</c>, updated data will be harvested from the cloud according to the time table for the local storage</param>
        /// <param name="pullTemplates">If <c>true</c> only pull template data stored in the cloud. This is useful to say keep list of project templates up to date</param>
        /// <returns>Returns a <see cref="Task"/> object.</returns>
        /// <param name="token">A token that also cancels the sync, besides <see cref="Close"/>.</param>
        protected virtual async Task SynchronizeAsync(bool push, bool pull, bool pullTemplates, bool pushAttachments = true, CancellationToken? token = default)
        {
            if (IsOfflineOnly)
            {
                Logger.Warn("Preventing sync because DB INFO file states offline only!");
                return;
            }

            if (IsBulkOperationStarted)
            {
                Logger.Warn("Preventing sync because bulk operation is in progress");
                return;
            }

            if (!IsInitialized)
            {
                Logger.Error("DB sync before calling open");
                return;
            }

            if (_syncingPaused)
            {
                Logger.Warn("Preventing sync because syncing is paused");
                return;
            }

            if (_authCircuitBreaker?.IsOpen == true)
            {
                Logger.Warn("Preventing sync because authorization keeps failing");
                return;
            }

            //restart the timer if this is a pull call
            if (pull)
            {
                // The timer is restarted before waiting on another sync, so LastSync reads near
                // zero from here on. WaitToSync then relies on PendingPushOperations to decide
                // whether a queued call still has work to do.
                _syncTimer.Restart();
            }

            //this prevents the auto push or user schedule pull from killing a manually ordered sync
            if (SyncInProgress)
            {
                // WaitToSync only waits for and then hands back the lock. The WaitAsync below
                // still has to take it again, so another caller can get in between.
                if (!await WaitToSync())
                {
                    return;
                }
            }

            Exception syncException = null;
            // The source is kept in a field so Close can cancel a sync that is running. A second
            // sync that gets here overwrites the field, and Close then cancels only the newest
            // one.
            var tokenSource = _syncTokenSource = token.HasValue ? CancellationTokenSource.CreateLinkedTokenSource(token.Value) : new CancellationTokenSource();
            var lockTaken = false;
            try
            {
                SyncInProgress = true;
                // SyncInProgress is set before the lock is held. Other callers therefore wait in
                // WaitToSync instead of queueing silently on the semaphore.
                await _syncLock.WaitAsync(tokenSource.Token).ConfigureAwait(false);
                lockTaken = true;

                if (push)
                {
                    // Tables are pushed before the pull. A pull on a table with pending operations
                    // would otherwise have to push first, and that failure path is the one
                    // PullTableAsync handles.
                    var pushResult = await PushAllTables(tokenSource.Token, shouldRetry: true).ConfigureAwait(false);
                    if (pushResult == TablePushResult.CancelledByNetworkError)
                    {
                        Logger.Warn("Aborting synchronize due to network failure");
                        // Returning here still runs the finally block, so SyncCompleted is raised
                        // with a null exception even though nothing was pulled.
                        return;
                    }
                }
                else
                {
                    Logger.Warn("Push was skipped explicitly");
                }

                if (pull)
                {
                    await PullTables(pullTemplates, tokenSource.Token).ConfigureAwait(false);
                }
                else
                {
                    Logger.Debug("Pull was skipped explicitly");
                }

                //If we have pushed things before, then lets try to push any attachments that are queued for that
                if (push & pushAttachments)
                {
                    await PushAttachments(false, tokenSource.Token);
                }

                _authCircuitBreaker?.Reset();
            }
            catch (Exception ex)
            {
                syncException = ex;
                if (IsAuthorizationFailure(ex))
                {
                    _authCircuitBreaker?.RecordFailure();
                }
                throw;
            }
            finally
            {
                // The token source is disposed before _syncTokenSource is cleared. A concurrent
                // Close can therefore see a disposed source during that window.
                tokenSource.Dispose();
                _syncTokenSource = null;
                // Released only when taken: a sync cancelled while still waiting for the lock
                // never held it.
                if (lockTaken) _syncLock.Release();

                var changedTables = new Dictionary<string, int>();
                if (pull)
                {
                    try
                    {
                        if (_pullSyncChanges.Count > 0)
                        {
                            // The snapshot holds only local change counts, keyed by table name.
                            // The table is then cleared so the next pull starts from nothing.
                            changedTables = _pullSyncChanges.ToDictionary(k => k.Key, v => v.Value.LocalChangeCount);
                            _pullSyncChanges.Clear();
                        }
                        else
                        {
                            // No changes at all resets the pending count to unknown and raises
                            // SyncStateChanged if the value differs.
                            PendingPullOperations = null;
                            Logger.Debug(
                                "Last pull resulted in no changes to the local data store");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to determine total number of sync changes", ex);
                    }
                }

                SyncInProgress = false;
                var completedArgs = new SyncCompletedEventArgs(changedTables, syncException);
                SyncCompleted?.Invoke(this, completedArgs);
                if (completedArgs.HandlingTask != null) await completedArgs.HandlingTask;
            }
        }

        /// <summary>
        /// The client of the service that converts GeoPackage exports into file geodatabases; null
        /// while none is set, and geodatabase export then reports that it needs the cloud.
        /// </summary>
        public IGeodatabaseConversionClient GeodatabaseConversionClient { get; protected set; }

        /// <summary>
        /// The service refused the project's credentials (401 or 403), here or in an inner exception.
        /// </summary>
        private static bool IsAuthorizationFailure(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
                {
                    return true;
                }
            }

            return false;
        }

        /// <inheritdoc/>
        public Task PushAttachments(bool deleteLocalCopyOnSuccessfulUpload = false)
        {
            return PushAttachments(deleteLocalCopyOnSuccessfulUpload, CancellationToken.None);
        }

        /// <inheritdoc/>
        public async Task PushAttachments(bool deleteLocalCopyOnSuccessfulUpload, CancellationToken token)
        {
            if (_blobStorageClient == null)
            {
                throw new InvalidOperationException(
                    "Storage must be opened before attachments can be pushed");
            }

            // The count is refreshed from SQL first, so the early exit does not depend on a stale
            // in-memory counter.
            await InvalidatePendingPushAttachments();
            if (_pendingPushAttachments <= 0)
            {
                Logger.Debug("No attachments to upload");
                return;
            }

            Logger.Info($"Preparing to push {_pendingPushAttachments} attachments");
            var collection = AttachmentSqlHelper.GetPendingUploadAttachments(this);

            var failures = 0;
            var count = 0;
            // The pending-upload query is enumerated lazily. Each row that is updated or deleted
            // below leaves a result set that is already being streamed.
            await foreach (var attachment in collection.WithCancellation(token))
            {
                if (attachment == null)
                {
                    Logger.Error("Failed to convert attachment to upload");
                    continue;
                }

                if (token.IsCancellationRequested)
                {
                    Logger.Warn("Aborting attachment push");
                    return;
                }

                // Data-table operations take priority over blobs. If this storage is idle, a
                // push-only sync runs inline with attachments turned off, which prevents it from
                // recursing back into this method.
                if (PendingPushOperations > 0)
                {
                    if (!SyncInProgress)
                    {
                        Logger.Warn("Interrupting attachment push to give priority to data table push");
                        // Inside this inline sync, SyncInProgress is true while it runs and false
                        // afterwards. Once it finishes, the loop continues with the same
                        // attachment.
                        await SynchronizeAsync(true, false, false, false);
                    }
                    else
                    {
                        Logger.Info(
                            "Sync is in progress. It will usually push attachments afterwards so skipping it this time.");
                        // When a sync is already running, the whole attachment push is abandoned,
                        // not just this item. That sync's own PushAttachments step is expected to
                        // pick these up.
                        return;
                    }
                }

                try
                {
                    Logger.Info("Pushing attachment " + attachment.Id + " to blob storage.");
                    count++;
                    using (var stream = new MemoryStream(attachment.Data))
                    {
                        var record = await LookupAsync<Record>(attachment.RecordId);
                        if (record == null)
                        {
                            Logger.Error("Failed to upload attachment: missing record");
                            Logger.Warn("Marking attachment as uploaded since it is orphaned from record");
                            // uploadRequired: true is passed even though the log says the
                            // attachment is marked as uploaded. What the flag does is decided
                            // inside UpdateWith.
                            await Update(attachment.UpdateWith(uploadRequired: true));
                            continue;
                        }

                        // The blob path needs the owning form trait. It is looked up by scanning
                        // the record's attachment trait values for this attachment id.
                        var formTraitId = GetFormTraitIdFromRecord(attachment.Id, record);
                        if (formTraitId == null)
                        {
                            Logger.Error("Failed to upload attachment: related record does not contain attachment");
                            Logger.Warn("Marking attachment as uploaded since it is orphaned from trait data");
                            await Update(attachment.UpdateWith(uploadRequired: true));
                            continue;
                        }

                        var created = await _blobStorageClient
                            .UploadBlob(attachment.Id, formTraitId, record.Id, stream)
                            .ConfigureAwait(false);
                        // A false result counts as a failure but never reaches the three-failure
                        // abort below. Only exceptions are compared against that limit.
                        if (!created)
                        {
                            failures++;
                            continue;
                        }

                        // The counter is decremented in memory only. A later
                        // InvalidatePendingPushAttachments call resets it from the database.
                        _pendingPushAttachments--;
                        if (deleteLocalCopyOnSuccessfulUpload)
                        {
                            Logger.Debug("Deleting local cache of blob " + attachment.Id);
                            await Delete(attachment);
                        }
                        else
                        {
                            await Update(attachment.UpdateWith(uploadRequired: true));
                        }
                    }
                }
                catch (HttpRequestException ex) when (ex.InnerException is SocketException se)
                {
                    Logger.Warn("Aborting attachment push due to network failure", se);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Warn("Failed to push blob " + attachment.Id + ".", ex);
                    failures++;
                    // After three exceptions in one run, the push stops and throws. The exception
                    // carries the attempt and remaining counts so the application can report them.
                    if (failures >= 3)
                    {
                        Logger.Warn($"Aborting attachment push after {failures} failures and {count} attempts");
                        throw new AttachmentPushFailedException(attachment.Id, attachment.RecordId,
                            attachment.DisplayName, failures, count, _pendingPushAttachments, ex);
                    }
                }
            }

            // When nothing was attempted, the count needs no re-read from the database.
            if (count <= 0)
            {
                return;
            }

            Logger.Info($"Finished pushing {count} Attachments");
            await InvalidatePendingPushAttachments();
        }

        /// <inheritdoc/>
        public override async Task BatchUpsert<T>(IEnumerable<T> dataobjects)
        {
            if (SyncInProgress)
            {
                Logger.Warn("Batch insert will wait for sync to complete");
            }

            // Bulk upserts wait on the same lock as a sync, so table writes never overlap a push
            // or pull in progress.
            await _syncLock.WaitAsync();
            try
            {
                await base.BatchUpsert(dataobjects, true, true);
            }
            finally
            {
                _syncLock.Release();
            }
        }

        /// <inheritdoc />
        public override Task BatchUpsert<T>(IEnumerable<T> dataobjects, bool updateOperationQueue, bool? reinitializeOperationQueue = null)
        {
            // Both flags are forced to true whatever the caller passes, so every upsert here goes
            // through the operation queue.
            return base.BatchUpsert(dataobjects, true, true);
        }

        /// <summary>
        /// Pulls the data of the given type down from the server.
        /// </summary>
        public async Task PullTable<T>()
            where T : GalsanexData
        {
            // An indexer is used, not TryGetValue, so a type that is not registered throws
            // KeyNotFoundException. A registered table that is not IOfflineTable<T> is skipped
            // silently.
            if (_offlineTables[typeof(T)] is IOfflineTable<T> table)
            {
                await PullTableAsync(table, CancellationToken.None);
            }
        }

        public async Task SyncUserTable(CancellationToken token)
        {
            // This call does not take _syncLock and does not set SyncInProgress. It can therefore
            // overlap a full sync that is running.
            await PullTableAsync(UserTable, token);
            //update sync status
            var changes = _pullSyncChanges.ToDictionary(k => k.Key, v => v.Value.LocalChangeCount);
            // This clears the change counts that a concurrent full sync may still be collecting.
            _pullSyncChanges.Clear();
            SyncCompleted?.Invoke(this, new SyncCompletedEventArgs(changes, null));
        }

        /// <inheritdoc />
        /// <param name="authCircuitBreaker">When given, syncs are skipped while it is open, and it records the authorization failures and successes of syncs.</param>
        public virtual async Task Open(LocalStorageInfo info, IProjectUser currentUser,
            IGalsanexAuthorizationTokenProvider authorizationTokenProvider, SyncAuthCircuitBreaker authCircuitBreaker = null)
        {
            _authCircuitBreaker = authCircuitBreaker;
            if (info.IsLocal)
            {
                await base.Open(info, currentUser);
            }
            else
            {
                // A cloud project must have a token provider before base.Open runs, because
                // opening calls GetHttpMessageHandlers, and that method throws when the provider
                // is null.
                _authorizationTokenProvider = authorizationTokenProvider ?? throw new ArgumentNullException(nameof(authorizationTokenProvider));
                await base.Open(info, currentUser);
            }
        }

        /// <inheritdoc />
        public virtual async Task Create(LocalStorageInfo info, IProjectUser currentUser, ProjectTemplate template,
            IGalsanexAuthorizationTokenProvider authorizationTokenProvider, bool isEmpty = false, SyncAuthCircuitBreaker authCircuitBreaker = null)
        {
            _authCircuitBreaker = authCircuitBreaker;
            if (info.IsLocal)
            {
                await base.Create(info, currentUser, template, isEmpty);
            }
            else
            {
                _authorizationTokenProvider = authorizationTokenProvider ?? throw new ArgumentNullException(nameof(authorizationTokenProvider));
                await base.Create(info, currentUser, template, isEmpty);
            }
        }

        /// <inheritdoc />
        protected override async Task OnOfflineStoreInitialized(LocalStorageInfo localStorageInfo)
        {
            await base.OnOfflineStoreInitialized(localStorageInfo);
            if (!localStorageInfo.IsLocal)
            {
                // The sync clients are wired up only after the base offline store is ready,
                // because they use DataSyncClient, ServiceUri and the table properties.
                SetupSyncStorageAfterOpen(localStorageInfo, _authorizationTokenProvider);
                await InvalidatePendingPushAttachments();
            }
        }

        private async Task InvalidatePendingPushAttachments()
        {
            // The count comes from the database, and SyncStateChanged is raised only when it
            // differs from the cached value.
            var pendingAttachmentCount = await AttachmentSqlHelper.GetPendingUploadAttachmentCount(this);
            if (_pendingPushAttachments != pendingAttachmentCount)
            {
                _pendingPushAttachments = pendingAttachmentCount;
                RaiseSyncStateChanged();
            }
        }

        /// <inheritdoc />
        protected override IEnumerable<HttpMessageHandler> GetHttpMessageHandlers(LocalStorageInfo info)
        {
            var handlers = new List<HttpMessageHandler>(base.GetHttpMessageHandlers(info));
            var projectId = info.ProjectId;
            if (!info.IsLocal)
            {
                if (_authorizationTokenProvider == null)
                {
                    throw new InvalidOperationException($"Synchronizable database was not properly initialized. ProjectId {projectId}");
                }
                // The handler is reused when one for the same token provider is still alive, so
                // reopening does not stack authorization handlers.
                handlers.Add(GetOrCreateAuthHandler(info, _authorizationTokenProvider, AuthClient.DataSyncClient));
            }

            return handlers;
        }

        /// <summary>
        /// Open a pre-existing storage location that has already been initialized.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="currentUser"></param>
        /// <returns>Returns a <see cref="Task"/> object.</returns>
        public override Task Open(LocalStorageInfo info, IProjectUser currentUser)
        {
            if (!info.IsLocal)
            {
                // A cloud project opened without a provider would fail later in
                // GetHttpMessageHandlers. This check fails early with a clearer message.
                throw new InvalidOperationException("Trying to open an online project without an authorization token provider.");
            }
            return base.Open(info, currentUser);
        }

        /// <summary>
        /// Closes the storage once a running sync has let go of it: the sync is cancelled first and
        /// the close waits for its lock.
        /// </summary>
        public async Task CloseAsync()
        {
            if (SyncInProgress)
            {
                _syncTokenSource?.Cancel();
            }

            await _syncLock.WaitAsync().ConfigureAwait(false);
            try
            {
                Close();
            }
            finally
            {
                _syncLock.Release();
            }
        }

        public override void Close()
        {
            if (SyncInProgress && _syncTokenSource != null)
            {
                // The sync is cancelled before handlers are disposed, so that requests in flight
                // stop instead of failing on a disposed handler.
                _syncTokenSource.Cancel();
            }

            foreach (var handler in _authClientHandlers.Values)
            {
                handler.Dispose();
            }

            _authClientHandlers.Clear();
            _blobStorageClient = null;
            _pendingPullTrackingClient = null;
            _syncTimer.Reset();
            _pushItemRetryTracker.Clear();

            // The change event is raised only when there was pull state to clear.
            if (_pendingPullOperations != null || _pullSyncChanges.Any())
            {
                _pendingPullOperations = null;
                _pullSyncChanges.Clear();
                RaiseSyncStateChanged();
            }
            base.Close();
        }

        public override void Dispose()
        {
            base.Dispose();
            // The semaphore is disposed after base.Dispose. Any later sync or BatchUpsert on this
            // instance will throw ObjectDisposedException.
            _syncLock.Dispose();
        }

        enum TablePushResult
        {
            Complete,
            CancelledByNetworkError,
            Aborted
        }

        /// <summary>
        ///     Iterate over all the tables, which should periodically push all selected tables.
        /// </summary>
        private async Task<TablePushResult> PushAllTables(CancellationToken cancellationToken,
            bool shouldRetry = true)
        {
            // The count is the queue total across all tables, so this early exit applies only when
            // nothing is queued anywhere.
            if (PendingPushOperations <= 0)
            {
                Logger.Debug("No pending push operations");
                return TablePushResult.Complete;
            }
            Logger.Info($"Pushing {PendingPushOperations} pending operations.");
            var parallelOptions = new PushOptions { ParallelOperations = 4 };
            // The order is users, record types, traits, record type traits, template data,
            // settings, records, links. Parent rows are pushed before the rows that reference
            // them, so the cloud's foreign keys can be satisfied.
            var pushResult = await PushTable(UserTable, shouldRetry, parallelOptions, cancellationToken);
            if (pushResult != TablePushResult.Complete)
            {
                return pushResult;
            }

            pushResult = await PushTable(RecordTypeTable, shouldRetry, parallelOptions, cancellationToken);
            if (pushResult != TablePushResult.Complete)
            {
                return pushResult;
            }

            pushResult = await PushTable(TraitTable, shouldRetry, parallelOptions, cancellationToken);
            if (pushResult != TablePushResult.Complete)
            {
                return pushResult;
            }

            pushResult = await PushTable(RecordTypeTraitTable, shouldRetry, parallelOptions, cancellationToken);
            if (pushResult != TablePushResult.Complete)
            {
                return pushResult;
            }

            pushResult = await PushTable(TemplateDataTable, shouldRetry, parallelOptions, cancellationToken);
            if (pushResult != TablePushResult.Complete)
            {
                return pushResult;
            }

            pushResult = await PushTable(SettingTable, shouldRetry, parallelOptions, cancellationToken);
            if (pushResult != TablePushResult.Complete)
            {
                return pushResult;
            }

            // Records are pushed without the four-way parallel option, so their operations go
            // through in order.
            pushResult = await PushTable(RecordTable, shouldRetry, cancellationToken);
            if (pushResult != TablePushResult.Complete)
            {
                return pushResult;
            }

            pushResult = await PushTable(LinkTable, shouldRetry, parallelOptions, cancellationToken);
            if (pushResult != TablePushResult.Complete)
            {
                return pushResult;
            }
            // Retry counts are dropped only after every table pushes, so an item failing across
            // several syncs keeps building toward the limit of three in ReQueueItem.
            _pushItemRetryTracker.Clear();
            return TablePushResult.Complete;
        }

        private Task<TablePushResult> PushTable(IOfflineTable table, bool shouldRetry, CancellationToken token)
        {
            return PushTable(table, shouldRetry, null, token);
        }

        private async Task<TablePushResult> PushTable(IOfflineTable table, bool shouldRetry, PushOptions pushOptions, CancellationToken token)
        {

            if (table == null || DataSyncClient == null)
            {
                Logger.Warn("Storage has closed, cannot push table");
                return TablePushResult.Aborted;
            }

            Logger.Debug("Pushing " + table.TableName);
            // The loop runs at most twice in practice. shouldRetry is cleared after the first
            // retry, so a second failure breaks unless some failure still asks for a retry.
            while (true)
            {
                PushStatus? pushStatus = null;
                IReadOnlyCollection<TableOperationError> tableOperationErrors = null;
                try
                {
                    if (token.IsCancellationRequested)
                    {
                        Logger.Warn("Aborting " + table.TableName + " push due to cancellation");
                        return TablePushResult.Aborted;
                    }

                    // The check uses the global queue count, not this table's. Aborted here means
                    // "nothing queued", and it stops the remaining tables in PushAllTables.
                    if (PendingPushOperations > 0)
                    {
                        await DataSyncClient.PushTablesAsync(new[] { table.TableName }, pushOptions, token);
                    }
                    else
                    {
                        Logger.Debug("No data to push");
                        return TablePushResult.Aborted;
                    }
                }
                catch (PushFailedException pex)
                {
                    Logger.Warn(
                        $"Push {table.TableName} failed with status {pex.PushResult.Status}: {pex.Message}");
                    if (pex.PushResult.Status == PushStatus.CancelledByNetworkError)
                    {
                        return TablePushResult.CancelledByNetworkError;
                    }

                    if (pex.PushResult.Status == PushStatus.CancelledByToken)
                    {
                        return TablePushResult.Aborted;
                    }

                    pushStatus = pex.PushResult.Status;
                    tableOperationErrors = pex.PushResult.Errors;
                }

                if (tableOperationErrors != null)
                {
                    var args = await HandleSyncErrors(pushStatus, tableOperationErrors);
                    // A push counts as complete when errors were handled silently or when a
                    // failure allows continuing. The queue may still hold those operations.
                    if (args.Failures.Any(f => f.ContinuePush) || args.Handled)
                    {
                        Logger.Warn(
                            $"Marking {table.TableName} push as complete even though there were {args.Failures.Count} failures");
                        return TablePushResult.Complete;
                    }

                    // Retries are turned off by fatal errors, and also by an error list that
                    // produced no tracked failures.
                    if (args.Failures.Any(f => f.Result.ExperiencedFatalError) || args.Failures.Count == 0)
                    {
                        shouldRetry = false;
                    }

                    // Per-failure ShouldRetry can still force another pass. The cap of three
                    // retries per item in ReQueueItem is what ends this loop.
                    if (!shouldRetry && !args.Failures.Any(f => f.Result.ShouldRetry))
                    {
                        break;
                    }
                    Logger.Debug("Retrying push " + table.TableName);
                    shouldRetry = false;
                }
                else
                {
                    return TablePushResult.Complete;
                }
            }

            return TablePushResult.Aborted;
        }

        private async Task<SyncFailedEventArgs> HandleSyncErrors(PushStatus? pushStatus,
            IReadOnlyCollection<TableOperationError> tableOperationErrors)
        {
            var notifyUserFailures = new List<SyncError>();
            var silentFailures = new List<SyncError>();
            foreach (var error in tableOperationErrors)
            {
                Logger.Warn(
                    $"{error.Status} {error.OperationKind} {error.TableName} push failed. Result: {error.Result} Item: {error.Item}");
                // Every error is classified first. The flags on the result then decide,
                // independently, whether to requeue, log as fatal, notify the user or retry
                // silently.
                var result = await CloudSyncErrorHandler.HandleError(error, pushStatus, this, Logger);

                //Requeue items first
                if (result.ShouldReQueueItem)
                {
                    Logger.Debug("Requeuing " + error.TableName);
                    try
                    {
                        var id = error.Item?["id"]?.ToString();
                        // The failure is tracked silently only when requeueing worked and the
                        // handler neither asked to notify the user nor to continue the push.
                        if (id != null && await ReQueueFailedItem(error, id) &&
                            !result.ShouldNotifyUser &&
                            !result.AllowPushContinuation)
                        {
                            silentFailures.Add(new SyncError(id, error, result, this));
                        }
                    }
                    catch (FailedToPushItemException pex)
                    {
                        // The item has reached its retry limit, so it is escalated to the user
                        // even when the handler did not ask for that.
                        notifyUserFailures.Add(new SyncError(pex.Item.Id, error, result, this));
                    }
                }

                if (result.ExperiencedFatalError)
                {
                    Logger.Warn(result.FatalErrorMessage ?? "Fatal error pushing " + error.TableName);
                    Logger.Fatal($"Fatal push error {error.TableName} {error.Status}");
                }

                if (result.ShouldNotifyUser)
                {
                    Logger.Warn($"Failed to push {error.OperationKind} {error.TableName}: {result.FatalErrorMessage}\n{error.RawResult}");
                    if (error.Item?.ContainsKey("id") ?? false)
                    {
                        var id = error.Item.Value<string>("id");
                        notifyUserFailures.Add(new SyncError(id, error, result, this));
                    }
                    else
                    {
                        Logger.Error("Push error did not contain item being pushed");
                        // An operation with no item still has its queue id in a non-public Id
                        // property, which is read by reflection. If the property is renamed this
                        // path does nothing.
                        var idProp = error.GetType().GetProperty("Id", BindingFlags.Instance | BindingFlags.NonPublic);
                        var id = idProp?.GetValue(error) as string;
                        if (id != null)
                        {
                            Logger.Warn("Discarding operation that is missing associated item");
                            // The operation row is deleted directly in SQL. The store is then
                            // reopened so the client's in-memory queue matches the table.
                            ExecuteNonQuery("delete from __operations where id = @p1",
                                new Dictionary<string, object> { { "@p1", id } });
                            await Reinitialize();
                        }
                    }
                }
                else if (result.ShouldRetry)
                {
                    var id = error.Item?.Value<string>("id");
                    silentFailures.Add(new SyncError(id, error, result, this));
                }
            }

            // Failures the user is notified about are appended to the silent list, so
            // args.Failures holds every failure this pass recorded.
            silentFailures.AddRange(notifyUserFailures);
            var args = new SyncFailedEventArgs(silentFailures);
            // SyncFailed is raised only when the push reported Complete, meaning the errors are
            // per item and the connection did not fail. A handler may set HandlingTask, and it is
            // awaited before returning.
            if (notifyUserFailures.Count > 0 && pushStatus == PushStatus.Complete)
            {
                Logger.Error("Failed to handle push sync errors");
                SyncFailed?.Invoke(this, args);
                if (args.HandlingTask != null)
                {
                    await args.HandlingTask;
                }

                if (!args.Handled)
                {
                    Logger.Warn("Sync failures were not handled");
                }

                return args;
            }

            if (silentFailures.Count == 0)
            {
                Logger.Warn("All push sync errors were handled silently");
                // Handled is set only when no failure was tracked at all, including ones that were
                // requeued and notified.
                args.Handled = true;
            }

            return args;
        }

        private async Task PullTables(bool onlyPullTemplateData, CancellationToken cancellationToken)
        {
            Logger.Debug("Pulling data from cloud");
            if (_pullSyncChanges.Count > 0)
            {
                Logger.Warn("Last pull sync events were not cleared");
            }

            // The counts are cleared here, so PendingPullOperations reflects only this pull while
            // it runs.
            _pullSyncChanges.Clear();
            PendingPullOperations = null;

            // Template pulls are limited to the five template tables. A full pull goes through
            // every registered table in the order they were added.
            var tables = onlyPullTemplateData ? _offlineTables.Values.Where(x => templateTableNames.Contains(x.TableName)) : _offlineTables.Values;
            var retryTables = new List<IOfflineTable>();
            foreach (var table in tables)
            {
                try
                {
                    var updatedTable = await PullTableAsync(table, cancellationToken).ConfigureAwait(false);
                    if (updatedTable)
                    {
                        Logger.Debug("completed pull " + table.TableName);
                    }

                }
                catch (SQLiteException sex)
                {
                    Logger.Warn("Allowing continuation of pull after SQL error: " + sex.SqliteMessage);
                    retryTables.Add(table);
                }
            }
            foreach (var table in retryTables)
            {
                Logger.Warn("Retrying table pull " + table.TableName);
                await PullTableAsync(table, cancellationToken);
            }
            //ensure the project template is still non-null
            if (ProjectTemplateInfo == null)
            {
                await InitializeProjectTemplateInfo();
            }
            Logger.Info(
                $"Completed database sync in {_syncTimer.Elapsed.TotalSeconds:N3} seconds with {_pullSyncChanges.Count} tables changed");

            // This restart makes LastSync measure from the end of the pull, not from its start.
            _syncTimer.Restart();
            PendingPullOperations = null;
        }

        protected async Task<bool> PullTableAsync(IOfflineTable table, CancellationToken cancellationToken)
        {
            // The token is checked before the foreign key switch, so a cancelled pull never leaves
            // the keys turned off.
            if (cancellationToken.IsCancellationRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var turnForeignKeysBackOn = false;
            try
            {
                var pendingPull = await ShouldPullTable(table, cancellationToken);
                if (pendingPull)
                {
                    // Foreign keys are off during the pull, because pages arrive per table and can
                    // reference rows in tables not yet pulled. The finally block turns them back
                    // on.
                    SwitchForeignKeys(false);
                    turnForeignKeysBackOn = true;
                    // The query id must stay "inc_" plus the table name. GetTablesLatestSyncTime
                    // reads the delta token stored under that same id in __config.
                    var options = new PullOptions { QueryId = "inc_" + table.TableName, WriteDeltaTokenInterval = 100 };
                    await table.PullItemsAsync(options, cancellationToken);

                    if (_pullSyncChanges.ContainsKey(table.TableName))
                    {
                        var info = _pullSyncChanges[table.TableName];
                        if (info.TotalPending > 0 || info.LocalChangeCount > 0)
                        {
                            Logger.Debug(
                                $"Finished pull {table.TableName}. Original pending: {info.TotalPending} local changed: {info.LocalChangeCount}");
                        }

                        // After a pull finishes, the table's pending count is set to zero and its
                        // local change count is kept for SyncCompleted.
                        _pullSyncChanges[table.TableName] =
                            new PullSyncInfo(0, info.LocalChangeCount);
                    }
                }
                else
                {
                    return false;
                }

                RaiseSyncStateChanged();
                return true;
            }
            catch (TimeoutException)
            {
                Logger.Warn("Timeout attempting to pull " + table.TableName + " table");
                throw;
            }
            catch (PushFailedException pex)
            {
                Logger.Warn($"Failed to push {table.TableName} before pull. Status: {pex.PushResult.Status}", pex);
                if (turnForeignKeysBackOn)
                {
                    // Foreign keys are restored before errors are handled, because the requeue
                    // path inserts and updates rows and needs the checks.
                    Logger.Warn("Restoring foreign keys before handling push errors");
                    SwitchForeignKeys(true);
                    turnForeignKeysBackOn = false;
                }

                if (pex.PushResult?.Errors != null &&
                    pex.PushResult.Status != PushStatus.CancelledByNetworkError &&
                    pex.PushResult.Status != PushStatus.CancelledByToken)
                {
                    var args = await HandleSyncErrors(pex.PushResult.Status, pex.PushResult.Errors);
                    if (args.Failures.Any(f => f.Result.ExperiencedFatalError))
                    {
                        Logger.Error("Cannot pull " + table.TableName + " due to push errors");
                        return false;
                    }

                    if (args.Failures.Any(f => f.ContinuePush) || args.Handled ||
                        args.Failures.Any(f => f.Result.ShouldRetry))
                    {
                        Logger.Warn("Retrying " + table.TableName + " pull after handling push failures");
                        // The retry is recursive and has no depth limit of its own. It ends
                        // through the three-retry cap per item in ReQueueItem, which then turns
                        // the error into one the user is notified about.
                        return await PullTableAsync(table, cancellationToken);
                    }
                }
                return false;
            }
            catch (DatasyncInvalidOperationException doex) when (doex.Response != null)
            {
                Logger.Error($"Failed to pull {table.TableName}: {doex.Response.StatusCode} {doex.Response.ReasonPhrase}",doex);
                throw;
            }
            catch (SQLiteException ex)
            {
                Logger.Warn($"Failed to pull table {table.TableName} because of SQL exception: {ex.SqliteMessage}", ex);
                throw;
            }
            finally
            {
                if (turnForeignKeysBackOn)
                {
                    SwitchForeignKeys(true);
                }
            }
        }

        private async Task<bool> ShouldPullTable(IOfflineTable table, CancellationToken cancellationToken)
        {
            try
            {
                if (Store == null)
                {
                    return false;
                }

                // The server is asked how many rows changed after this table's delta token.
                var (pendingCount, _) = await GetPendingPullCount(table, cancellationToken);
                if (pendingCount > 0)
                {
                    _pullSyncChanges.TryAdd(table.TableName, new PullSyncInfo(pendingCount, 0));
                    // Each call overwrites the shared pending count, so while pulling it shows
                    // only the last table checked.
                    PendingPullOperations = pendingCount;
                }

                if (pendingCount <= 0)
                {
                    PendingPullOperations = 0;
                    Logger.Debug("No " + table.TableName + " items to pull");
                    return false;
                }

                Logger.Info($"{table.TableName} has {pendingCount} items to pull down");
            }
            catch (HttpRequestException hex)
            {
                if (hex.InnerException is SocketException se)
                {
                    Logger.Warn(
                        $"Internet connection not found to pull {table.TableName}.\n{hex.Message}\n{se.SocketErrorCode}",
                        hex);
                    // A lost connection is rethrown so the pull stops. Other lookup failures fall
                    // through and pull anyway.
                    throw;
                }
                Logger.Warn("Failed to determine if " + table.TableName + " should be pulled", hex);
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to determine if " + table.TableName + " should be pulled", ex);
            }
            // When the count cannot be found, the table is pulled anyway. This path is reached
            // only after an exception, because every successful check returns earlier.
            return true;
        }

        public async Task<long> GetPendingPullCount(CancellationToken cancellationToken)
        {
            //Here I need to recreate the logic used to pull tables so that it works even for links, merge fields and record traits.
            var pendingTableInfo = new List<PendingTableInformation>();
            foreach (var table in _offlineTables.Values)
            {
                //I don't really need to track record types, team traits, form traits, or link info because those are pulled whenever a pull is required
                if (table != LinkTable && table != TemplateDataTable && table != RecordTypeTraitTable)
                {
                    var time = await GetTablesLatestSyncTime(table, cancellationToken);
                    pendingTableInfo.Add(new PendingTableInformation(table.TableName, time));
                }
            }

            if (_pendingPullTrackingClient == null)
            {
                Logger.Warn("Pending pull client was null when trying to get pending pull");
                return 0;
            }
            var totalPending = await _pendingPullTrackingClient.GetPendingPull(pendingTableInfo.ToArray());
            // The backing field is written directly, so no SyncStateChanged is raised for this
            // update.
            _pendingPullOperations = totalPending;
            Logger.Debug($"{ActiveDatabaseName} has {totalPending} pending pull operations");
            return totalPending;
        }

        /// <summary>
        /// Fetches the pending pull count for a specific table.
        /// </summary>
        /// <param name="table"> The table system object</param>
        /// <param name="cancellationToken"> The cancellation token that can be used to cancel the operation</param>
        /// <returns> The number of items that should be pending for a given database</returns>
        private async Task<(long, DateTimeOffset)> GetPendingPullCount(IOfflineTable table,
            CancellationToken cancellationToken)
        {
            var time = await GetTablesLatestSyncTime(table, cancellationToken);

            if (_pendingPullTrackingClient == null)
            {
                Logger.Warn("Cannot fetch pending pull count for " + table.TableName);
                return (0, time);
            }
            var totalPending = await _pendingPullTrackingClient.GetPendingPull(new[] { new PendingTableInformation(table.TableName, time) });
            return (totalPending, time);
        }

        /// <summary>
        /// Returns the exact last time a given table was synced. Useful for detecting if an out of database update to the cloud has occurred (like a form merge using a seperate database from the base project database).
        /// </summary>
        /// <param name="table"> The table to check</param>
        /// <param name="cancellationToken"> The task cancellation token</param>
        /// <returns>Returns a parsed time that the table was last synced</returns>
        private async Task<DateTimeOffset> GetTablesLatestSyncTime(IOfflineTable table,
            CancellationToken cancellationToken)
        {
            // This key format must match the pull's QueryId: "dt.", the table name, then ".inc_"
            // and the table name.
            var key = $"dt.{table.TableName}.inc_{table.TableName}"; //incremental key
            var result = await Store.ExecuteQueryAsync(new JObject(), "select value from __config where __config.id = @p1",
                new Dictionary<string, object>
                {
                    {
                        "@p1", key
                    }
                }, cancellationToken);
            var item = result.FirstOrDefault();
            DateTimeOffset dt;
            if (item != null && item.HasValues && item.ContainsKey("value"))
            {
                var time = item.Value<long>("value"); //unix time in ms value
                // One millisecond is added so the row at the token's own timestamp, which was
                // already pulled, is not counted again. For example, a token of 1000 gives 1001
                // ms.
                dt = DateTimeOffset.FromUnixTimeMilliseconds(time) + TimeSpan.FromMilliseconds(1);
            }
            else
            {
                Logger.Debug($"No incremental sync delta token found for {table.TableName}");
                // A table with no token has never been pulled, so every row counts as pending.
                dt = DateTimeOffset.MinValue;
            }

            return dt;
        }

        /// <summary>
        /// Creates a BinaryOperatorNode to be used in a Datasync query.
        /// </summary>
        /// <param name="kind"></param>
        /// <param name="member"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static BinaryOperatorNode Compare(BinaryOperatorKind kind, string member, object value)
        {
            return new BinaryOperatorNode(kind, new MemberAccessNode(null, member), new ConstantNode(value));
        }

        /// <summary>
        /// Notifies external clients of a sync from the datasync client pull
        /// </summary>
        internal async void DataSyncClient_SynchronizationProgress(object sender, SynchronizationEventArgs e)
        {
            if (e.EventType == SynchronizationEventType.ItemWasStored &&
                e.IsSuccessful == true &&
                !string.IsNullOrWhiteSpace(e.ItemId))
            {
                // Only successful stores of an item with an id are counted. These counts become
                // the LocalChangeCount in the pull estimate.
                IncrementPullCount(e.TableName);
                var dataType = e.TableName.FromTableName();
                switch (dataType)
                {
                    case GalsanexDataType.RecordType:
                        Cache.ResetFormTreeCache();
                        Cache.ResetRelatedFormsCache();
                        break;
                    case GalsanexDataType.ProjectUser:
                        if (CurrentUser?.Id == e.ItemId)
                        {
                            await UserWasUpdated();
                        }
                        // User updates return here and skip the cache refresh below.
                        return;
                    case GalsanexDataType.RecordTypeTrait:
                        Cache.ResetFormTraitsCache();
                        break;
                }

                // Only objects already in the cache are reloaded, so a large pull does not
                // deserialize rows nobody is viewing.
                var cachedObject = Cache.TryGetCacheObject<GalsanexObject>(dataType, e.ItemId);
                //we don't want to deserialize everything that is updated in the DB. Only the things that are already deserialized.
                if (cachedObject != null)
                {
                    //NOTE: this could cause a lock if the sync and the UI are both trying to save things at the same time.
                    //So we need to add a queing/locking mechanism to prevent that out of the local storage class
                    var value = await GetItemAsync(e.TableName, e.ItemId);
                    if (value != null)
                    {
                        cachedObject.Update(value, this);
                    }
                    else
                    {
                        Logger.Warn($"Failed to find item ID {e.ItemId} in {e.TableName} {e.EventType}");
                        //this means we must have a cache item but it doesn't exist locally anymore so lets purge it from the cache
                        Cache.TryRemove((cachedObject.EntityType, cachedObject.Id));
                    }
                }
            }
            else if (e.IsSuccessful == false)
            {
                if (e.TableName != null || e.ItemId != null)
                {
                    Logger.Warn($"[SYNC FAIL] Table: {e.TableName} ID: {e.ItemId} Type: {e.EventType}");
                }
            }
        }

        /// <summary>
        /// Increments the number of local data that has been updated since the last pull
        /// </summary>
        /// <param name="tableName"></param>
        private void IncrementPullCount(string tableName)
        {
            // The check and the write are separate steps, so two events for the same table
            // arriving at once can lose an increment.
            if (!_pullSyncChanges.ContainsKey(tableName))
            {
                _pullSyncChanges.TryAdd(tableName, new PullSyncInfo(0, 1));
            }
            else
            {
                var info = _pullSyncChanges[tableName];
                _pullSyncChanges[tableName] =
                    new PullSyncInfo(info.TotalPending, info.LocalChangeCount + 1);
            }
        }

        protected virtual void RaiseSyncStateChanged()
        {
            SyncStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets up the datastore for syncing tasks
        /// </summary>
        /// <param name="info">The current info</param>
        /// <param name="authorizationTokenProvider">and authorization token provider used to sync data.</param>
        private void SetupSyncStorageAfterOpen(LocalStorageInfo info, IGalsanexAuthorizationTokenProvider authorizationTokenProvider)
        {
            CreatePendingPullTrackingClient(ServiceUri, GetOrCreateAuthHandler(info, authorizationTokenProvider, AuthClient.RestApi));
            if (DataSyncClient != null)
            {
                DataSyncClient.SynchronizationProgress += DataSyncClient_SynchronizationProgress;
            }

            _blobStorageClient = new BlobStorageClient(ServiceUri, GetOrCreateAuthHandler(info, authorizationTokenProvider, AuthClient.BlobStorage), Logger);
            // Retry counts start fresh for each opened store.
            _pushItemRetryTracker = new Dictionary<string, int>();

            // The order here is the pull order in PullTables. It matches the push order, parents
            // first.
            _offlineTables.Clear();
            _offlineTables.Add(typeof(ProjectUser), UserTable);
            _offlineTables.Add(typeof(RecordType), RecordTypeTable);
            _offlineTables.Add(typeof(Trait), TraitTable);
            _offlineTables.Add(typeof(RecordTypeTrait), RecordTypeTraitTable);
            _offlineTables.Add(typeof(TemplateData), TemplateDataTable);
            _offlineTables.Add(typeof(Setting), SettingTable);
            _offlineTables.Add(typeof(Model.Record), RecordTable);
            _offlineTables.Add(typeof(Link), LinkTable);

            RaiseSyncStateChanged();
        }

        private void CreatePendingPullTrackingClient(Uri serviceUri, HttpMessageHandler authHandler)
        {
            // The existing client is kept when the URI and handler are unchanged.
            // GetOrCreateAuthHandler returns the same instance while it is still alive.
            if (_pendingPullTrackingClient?.ServiceUri == serviceUri && _pendingPullTrackingClient?.AuthorizationHandler == authHandler)
            {
                return;
            }
            _pendingPullTrackingClient?.Dispose();
            _pendingPullTrackingClient = new PendingPullTrackingService(serviceUri, authHandler,Logger);
        }

        private ProjectAuthorizationDelegatingHandler GetOrCreateAuthHandler(LocalStorageInfo info,
            IGalsanexAuthorizationTokenProvider authorizationTokenProvider, AuthClient client)
        {
            if (_authClientHandlers.TryGetValue(client, out var value) && !value.IsDisposed && value.TokenProvider == authorizationTokenProvider)
            {
                return value;
            }

            // Whatever this slot held, a handler that was disposed or belonged to a different
            // provider, is unhooked and disposed before it is replaced.
            if (value != null)
            {
                Logger.Info($"Replacing http request handler for {client} client");
                value.PreviewRemoteSyncRequest -= OnPreviewRemoteHttpRequest;
                value.Dispose();
            }

            var handler = new ProjectAuthorizationDelegatingHandler(info.ProjectId, authorizationTokenProvider, null);
            _authClientHandlers[client] = handler;
            handler.PreviewRemoteSyncRequest += OnPreviewRemoteHttpRequest;
            return handler;
        }

        private void OnPreviewRemoteHttpRequest(object sender, PreviewHttpRequestEventArgs e)
        {
            PreviewHttpRequest?.Invoke(sender, e);
        }

        /// <summary>
        /// Re-queues an operation based on its kind (Update, Insert, Delete)
        /// </summary>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        private Task<bool> ReQueueFailedItem(TableOperationError error, string id)
        {
            switch (error.TableName)
            {
                case "galsanex_record_type":
                    return ReQueueItem<RecordType>(error, id);
                case "galsanex_trait":
                    return ReQueueItem<Trait>(error, id);
                case "galsanex_record_type_trait":
                    return ReQueueItem<RecordTypeTrait>(error, id);
                case "galsanex_template_data":
                    return ReQueueItem<TemplateData>(error, id);
                case "galsanex_record":
                    return ReQueueItem<Model.Record>(error, id);
                case "galsanex_link":
                    return ReQueueItem<Link>(error, id);
                case "galsanex_setting":
                    return ReQueueItem<Setting>(error, id);
                case "galsanex_user":
                    return ReQueueItem<ProjectUser>(error, id);
                default:
                    throw new InvalidOperationException("Tried to requeue an unsupported item " + error.TableName);
            }
        }

        /// <summary>
        /// Gets some entity items by ID
        /// </summary>
        /// <param name="table"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        private async Task<GalsanexEntityBase> GetItemAsync(string table, string id)
        {
            GalsanexEntityBase value;
            switch (table)
            {
                case "galsanex_record_type":
                    value = await RecordTypeTable.GetItemAsync(id);
                    break;
                case "galsanex_trait":
                    value = await TraitTable.GetItemAsync(id);
                    break;
                case "galsanex_record_type_trait":
                    value = await RecordTypeTraitTable.GetItemAsync(id);
                    break;
                case "galsanex_template_data":
                    value = await TemplateDataTable.GetItemAsync(id);
                    break;
                case "galsanex_record":
                    value = await RecordTable.GetItemAsync(id);
                    break;
                case "galsanex_link":
                    value = await LinkTable.GetItemAsync(id);
                    break;
                case "galsanex_setting":
                    value = await SettingTable.GetItemAsync(id);
                    break;
                case "galsanex_user":
                    value = await UserTable.GetItemAsync(id);
                    break;
                default:
                    throw new InvalidOperationException("Unsupported table " + table);
            }

            return value;
        }

        /// <summary>
        /// Cancels and discards the operation from the operation queue. Becomes the only way to release the operation.
        /// </summary>
        /// <typeparam name="T">The type of data</typeparam>
        /// <exception cref="InvalidOperationException"></exception>
        /// <returns><c>true</c> if the operation should be retried. <c>false</c> otherwise</returns>
        private async Task<bool> ReQueueItem<T>(TableOperationError error, string id) where T : GalsanexObject
        {
            var turnForeignKeysBackOn = false;
            try
            {
                var value = await LookupAsync<T>(id);

                if (value != null)
                {
                    Logger.Info("Requeuing item for push. Id: " + id);
                    var requeueTracking =
                        _pushItemRetryTracker.GetValueOrDefault<string, int>(id);
                    //This is super un-lucky, but it happens: A table is deleted, trait data using that table remains, and the record is the only way to inform us the table is missing so we have a special prevention mechanism for this.
                    if (requeueTracking > 1 && error.TableName == RecordTable?.TableName)
                    {
                        if (await TryDeleteOrphanedTraitData(error, id))
                        {
                            return true;
                        }
                    }

                    // The limit is three requeues per item per cycle of PushAllTables. The fourth
                    // failure escalates to the user through FailedToPushItemException.
                    if (requeueTracking >= 3)
                    {
                        throw new FailedToPushItemException(value, error.ToString());
                    }

                    _pushItemRetryTracker[id] = requeueTracking + 1;
                    if (error.OperationKind == TableOperationKind.Insert)
                    {
                        //only drop the current operation if the ID doesn't match 1:1 to the item being inserted
                        if (id != error.Result?.GetValue("id", StringComparison.InvariantCultureIgnoreCase)?.Value<string>())
                        {
                            Logger.Info("Discarding item and reinserting it");
                            // Foreign keys stay off while the queued insert is discarded and
                            // reinserted, so dependent rows do not block it. The finally block
                            // restores them.
                            SwitchForeignKeys(false);
                            turnForeignKeysBackOn = true;
                            await error.CancelAndDiscardItemAsync();
                            await Insert(value);
                        }
                        else
                        {
                            //In this case, a client is trying to insert a datum into the cloud that already exists. When this happens
                            //we should convert the operation to an update instead of an insert
                            Logger.Error("Changing operation from an insert to an update");
                            // kind and state are set with raw SQL on the operation table, for
                            // every operation on this item id. The numeric codes must match the
                            // store's operation encoding.
                            ExecuteNonQuery(
                                "Update __operations Set kind = 3 Where itemId = @p1",
                                new Dictionary<string, object> { { "@p1", id } });
                            ExecuteNonQuery(
                                "Update __operations Set state = 0 Where itemId = @p1",
                                new Dictionary<string, object> { { "@p1", id } });
                        }

                        return true;
                    }

                    if (error.OperationKind == TableOperationKind.Update)
                    {
                        // An update that returns 404 means the cloud row is gone, so the operation
                        // is switched to an insert the same way.
                        if (error.Status == HttpStatusCode.NotFound)
                        {
                            //In this case, a client is trying to update a datum in the cloud that has been removed. When this happens
                            //we should convert the operation to an insert instead of an update
                            Logger.Error("Changing operation from an update to an insert");
                            ExecuteNonQuery(
                                "Update __operations Set kind = 2 Where itemId = @p1",
                                new Dictionary<string, object> { { "@p1", id } });
                            ExecuteNonQuery(
                                "Update __operations Set state = 0 Where itemId = @p1",
                                new Dictionary<string, object> { { "@p1", id } });
                            return true;
                        }
                        //Otherwise, retry the operation.
                        await error.UpdateOperationAsync(error.Item);
                        return true;
                    }

                    // Delete operations are not requeued. The exception leaves HandleSyncErrors,
                    // because only FailedToPushItemException is caught there.
                    throw new InvalidOperationException(
                        $"Tried to requeue an operation that is not supported. Operation: {error.OperationKind}");
                }
                else
                {
                    Logger.Error("Cannot requeue item. It does not exist locally");
                    return false;
                }
            }
            finally
            {
                if (turnForeignKeysBackOn)
                {
                    SwitchForeignKeys(true);
                }
            }
        }

        /// <summary>
        /// NOTE: This is a hack to deal with the _super_ un-lucky situation of an orphaned trait because a Record Type was deleted locally and therefore the
        /// traits belonging to it were also deleted locally. This is valid in the local DB but not once pushed to the cloud (the cloud throws a foreign key constraint
        /// because it allows local DBs to get further along in syncronization than the cloud can support because it doesn't wait for page/table pull to complete before
        /// allowing for data updates and inserts.
        /// </summary>
        /// <param name="error"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private async Task<bool> TryDeleteOrphanedTraitData(TableOperationError error,string id)
        {
            // The fix applies only when the server's error names this record type trait foreign
            // key.
            if (error.RawResult?.Contains("FK_galsanex_record_type_trait_record") == true)
            {
                Logger.Info("Checking record for orphaned trait data");
                //its a trait data foreign key error. We can fix this by removing the object
                var record = await LookupAsync<Model.Record>(id);
                // The record is rebuilt from the failed operation's payload when it is no longer
                // stored locally.
                record ??=
                    (Model.Record)await error.Item.ToObject<RecordEntity>().ToDomainObject(this);
                if (record != null)
                {
                    //NOTE: This doesn't slow us down because it requires that we purposely retry a failed operation
                    var prunedRecord = await record.RemoveOrphanedOrDeletedTraitData();
                    Logger.Info(
                        $"Record {record.Id} with {record.TraitData.Count} trait data will reduce to {prunedRecord.TraitData.Count}");
                    await Update(prunedRecord);
                    return true;
                }

                Logger.Warn("Failed to find record " + id);
            }

            return false;
        }

        /// <summary>
        /// Allows the system to wait for a sync to complete. This prevents multiple
        /// operations like auto-push local, manual push locals, and auto-pull remotes
        /// from happening simultaniously.
        /// </summary>
        /// <returns><c>true</c> if the caller can proceed. <c>false</c> other wise</returns>
        private async Task<bool> WaitToSync()
        {
            var waitTimer = Stopwatch.StartNew();
            Logger.Info("Sync already in progress");
            //wait for the last sync's results
            var lockObtained = await _syncLock.WaitAsync(TimeSpan.FromMinutes(4));
            if (!lockObtained)
            {
                Logger.Warn(
                    $"Sync was already in progress and did not completed in the expected time after waiting {_syncTimer.Elapsed.TotalMinutes:N2} min");
                return false;
            }
            Logger.Debug($"Received queued sync lock after waiting {waitTimer.ElapsedMilliseconds} ms");
            _syncLock.Release();

            //If the last sync time of the queued sync is less than x time ago and there are no pending items to
            //push then don't do another push. A push sync is not necessary because one can be needed if data is
            //created while during the wait period.
            if (LastSync.TotalMinutes < 1d && PendingPushOperations == 0)
            {
                Logger.Info($"Awaited previous sync to complete after {waitTimer.ElapsedMilliseconds}");
                return false;
            }
            Logger.Info($"Proceeding with queued sync. Last sync: {LastSync} Pending push: {PendingPushOperations}");
            return true;
        }

        protected override Task RaiseDataChanged(DataObjectChangedEventArgs e)
        {
            // The event fires only when the pending count changes to a new non-zero value. A drop
            // to zero is reported elsewhere.
            if (PendingPushOperations > 0 && _lastPendingPush != PendingPushOperations)
            {
                _lastPendingPush = PendingPushOperations;
                RaiseSyncStateChanged();
            }
            return base.RaiseDataChanged(e);
        }

        /// <summary>
        /// Locates the form trait that owns an attachment.
        /// </summary>
        /// <param name="attachmentId">The target attachment id</param>
        /// <param name="record">The target record</param>
        /// <returns>The target form trait id. <c>null</c> if not found</returns>
        private static string GetFormTraitIdFromRecord(string attachmentId, Model.Record record)
        {
            // Every attachment-typed trait is scanned, not a fixed list of trait kinds. Values
            // that are not JObject are skipped.
            foreach (var (formTraitId, traitData) in record.TraitData.Where(x =>
                x.Value.DataType == DataType.Attachment))
            {
                //NOTE: iterating over the trait data like this ensures that we can detect new types of supported attachment holding traits and not need to change this code in the future.
                foreach (var value in traitData.GetValues())
                {
                    if (value is JObject jObject)
                    {
                        var attachmentInfo = jObject.ToObject<AttachmentInfo>();
                        if (attachmentInfo != null && attachmentInfo.Id == attachmentId)
                        {
                            return formTraitId;
                        }
                    }
                }
            }

            return null;
        }

        /// <inheritdoc />
        public async Task DeleteBlob(string id)
        {
            if (_blobStorageClient == null)
            {
                // An offline-only project has no blob client, so a delete is a no-op there instead
                // of an error.
                if (IsOfflineOnly)
                {
                    return;
                }
                throw new ArgumentNullException("Storage must be opened before accessing blob storage");
            }

            try
            {
                await _blobStorageClient.DeleteBlob(id);
            }
            catch (Exception ex)
            {
                // Cloud delete failures are logged and swallowed, so local deletion goes ahead
                // either way.
                Logger.Error("Failed to delete attachment from the cloud", ex);
            }
        }

        /// <inheritdoc />
        public Task<Stream> DownloadBlob(string id)
        {
            var task = _blobStorageClient?.DownloadBlob(id);
            if (task == null)
            {
                throw new ArgumentNullException("Storage must be opened before accessing blob storage");
            }
            return task;
        }

        /// <inheritdoc />
        public Task<Stream> DownloadBlob(string id, CancellationToken token)
        {
            var task = _blobStorageClient?.DownloadBlob(id, token);
            if (task == null)
            {
                throw new ArgumentNullException("Storage must be opened before accessing blob storage");
            }
            return task;
        }

        /// <inheritdoc />
        public Task<bool> UploadBlob(string attachmentId, string formTraitId, string recordId, Stream stream)
        {
            var task = _blobStorageClient?.UploadBlob(attachmentId, formTraitId, recordId, stream);
            if (task == null)
            {
                throw new ArgumentNullException("Storage must be opened before accessing blob storage");
            }
            return task;
        }

        /// <inheritdoc />
        public Task<bool> UploadReferenceLayer(string blobKey, Stream stream, CancellationToken token, IProgress<long> progressHandler = null) =>
            _blobStorageClient?.UploadReferenceLayer(blobKey, stream, token, progressHandler)
            ?? throw new ArgumentNullException("Storage must be opened before accessing blob storage");

        /// <inheritdoc />
        public Task<Stream> DownloadReferenceLayer(string blobKey, string fileName, CancellationToken token) =>
            _blobStorageClient?.DownloadReferenceLayer(blobKey, fileName, token)
            ?? throw new ArgumentNullException("Storage must be opened before accessing blob storage");

        /// <inheritdoc />
        public Task<bool> DeleteReferenceLayer(string blobKey, string fileName) =>
            _blobStorageClient?.DeleteReferenceLayer(blobKey, fileName)
            ?? throw new ArgumentNullException("Storage must be opened before accessing blob storage");
    }
}
