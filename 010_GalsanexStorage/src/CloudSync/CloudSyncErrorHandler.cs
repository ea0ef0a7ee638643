using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Offline.Queue;
using Microsoft.Datasync.Client.SQLiteStore;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Threading.Tasks;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.CloudSync;

/// <summary>
/// Maps a failed push operation to a HandleSyncErrorResult. It may discard, cancel or rewrite the
/// queued operation first.
/// </summary>
internal class CloudSyncErrorHandler
    {
        public const string OrphanedTraitDataError = "FK_galsanex_record_type_trait_record";

        /// <summary>
        /// The status argument only appears in the message for unhandled errors.
        /// </summary>
        public static async Task<HandleSyncErrorResult> HandleError(TableOperationError error, PushStatus? status, SynchronizableDataStorage storage, IDebugLogger logger)
        {
            // A second pass over the same error returns Handled without touching the queue again.
            if (error.Handled)
            {
                logger.Error($"{error.TableName} push error was handled previously.");
                return HandleSyncErrorResult.Handled;
            }

            switch (error.Status)
            {
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.ServiceUnavailable:
                case HttpStatusCode.RequestTimeout:
                    // The error is marked handled and carries a message, but it is not flagged
                    // fatal and does not allow push continuation, so the push stops without
                    // notifying the user.
                    error.Handled = true;
                    return new HandleSyncErrorResult(
                        FatalErrorMessage: $"Failed to push {error.TableName} due to {error.Status}");

                // BadRequest leaves error.Handled false and is reported to the user as fatal.
                case HttpStatusCode.BadRequest:
                    return new HandleSyncErrorResult(
                        ExperiencedFatalError: true,
                        ShouldNotifyUser: true,
                        FatalErrorMessage: $"BadRequest: Failed to push {error.TableName} {error.OperationKind}");
            }

            // The server lacks the item and the local operation deletes it anyway, so dropping the
            // operation loses nothing.
            if (error.OperationKind == TableOperationKind.Delete && error.Status == HttpStatusCode.NotFound)
            {
                logger.Warn($"Cloud was missing {error.TableName} item but it was being deleted locally anyway");
                await error.CancelAndDiscardItemAsync();
                return HandleSyncErrorResult.Handled;
            }

            // The operation is requeued unchanged.
            if (error.OperationKind == TableOperationKind.Update && error.Status == HttpStatusCode.NotFound)
            {
                logger.Error("Tried to update an item that wasn't there.");
                return HandleSyncErrorResult.Requeue;
            }
            // A null Result yields null, which skips the foreign key check.
            var conflictingRecords = error.Result?.ToObject<ObjectResult>();

            if (conflictingRecords != null && conflictingRecords.Detail != null 
            && conflictingRecords.Detail.Contains("Foreign key violation error"))
            {
                // The orphaned-trait key violation is requeued with push continuation allowed. Any
                // other foreign key violation is requeued and stops the push.
                if (conflictingRecords.Detail.Contains(OrphanedTraitDataError))
                {
                    return HandleSyncErrorResult.Requeue with {AllowPushContinuation = true};
                }
                return HandleSyncErrorResult.Requeue;
            }

            if (error.Status == HttpStatusCode.Gone)
            {
                try
                {
                    logger.Debug("Attempting to delete item locally because it has been deleted remotely");
                    // The discard runs inside an explicit transaction so that a SQLite failure can
                    // be rolled back before the item is reported as a soft-delete conflict.
                    storage.ExecuteNonQuery("BEGIN");
                    await error.CancelAndDiscardItemAsync();
                    storage.ExecuteNonQuery("COMMIT");
                    logger.Warn($"Discarded {error.TableName} push attempt since it was deleted remotely");
                }
                catch (Exception e) 
                when (e is SQLiteException || e.InnerException is SQLiteException)
                {
                    logger.Warn("Failed to discard item being pushed", e);
                    storage.ExecuteNonQuery("ROLLBACK");
                    return await HandleSoftDeletedConflict(error, storage, logger);
                }

                return HandleSyncErrorResult.Handled;
            }

            if (error.Status == HttpStatusCode.PreconditionRequired)
            {
                // Without a server copy there is nothing to overwrite the local item with, so the
                // error is reported instead.
                if (error.Result == null)
                {
                    logger.Error("Foreign key was soft deleted but the server failed to include the server item");
                    error.Handled = true;
                    return new HandleSyncErrorResult(
                        FatalErrorMessage: "Failed to discard updated item with deleted foreign keys because of missing server item.");
                }
                logger.Warn(
                    $"Foreign key was soft deleted. The {error.TableName} server item {Environment.NewLine} " +
                    $"{error.Result} {Environment.NewLine}" +
                    $"will override the local item: {Environment.NewLine} {error.Item}");
                // The server copy replaces the local item and the queued operation is cancelled.
                await error.CancelAndUpdateItemAsync(error.Result);
                return HandleSyncErrorResult.Handled;
            }

            if (error.Status == HttpStatusCode.PreconditionFailed || error.Status == HttpStatusCode.Conflict)
            {
                // ProjectUser inserts are not logged here because the branch at 151 resolves them
                // by taking the server copy.
                if (error.OperationKind == TableOperationKind.Insert && error.TableName != CloudDataTypes.ProjectUser)
                {
                    logger.Error("Client is trying to upload an item that already exists in the cloud");
                }

                // The merge path needs a "traitData" key in the server result and both payloads to
                // deserialize to RecordEntity. Otherwise the generic conflict handling below
                // applies.
                if ((error.Result?.ContainsKey("traitData")??false)
                && error.Result.ToObject<RecordEntity>() is {} remoteRecord 
                && error.Item.ToObject<RecordEntity>() is {} localRecord)
                
                {
                    // Whichever record has the later LocalUpdated becomes primary for the merge,
                    // and on a tie the local record is primary. The flag is true only when the
                    // server's LocalUpdated is strictly later.
                    var localIsMoreRecent = remoteRecord.LocalUpdated > localRecord.LocalUpdated;
                    var primaryRecord = localIsMoreRecent ? remoteRecord : localRecord;
                    var tiebreaker = localIsMoreRecent ? localRecord : remoteRecord;
                    // If the trait data is identical, no merge is needed and control falls through
                    // to the whole-record resolution below.
                    if (primaryRecord.TraitDataJson != tiebreaker.TraitDataJson)
                    {
                        logger.Info("Conflict resolution required merging trait data");
                        var merged = TraitDataStringMerger.MergeTraitData(primaryRecord.TraitDataJson, tiebreaker.TraitDataJson);
                        if (localIsMoreRecent)
                        {
                            // In this branch the merged trait data goes into the server JSON,
                            // which is then copied key by key over the queued item. The item ends
                            // up with the server's fields and version plus the merged traits, and
                            // keeps any keys the server omitted.
                            error.Result["traitData"] = merged;
                            // Paste all the properties from the remote result into the item
                            foreach (var (key, value) in error.Result)
                            {
                                error.Item[key] = value;
                            }
                        }
                        else
                        {
                            // Keep the local record but take the server's version.
                            error.Item["traitData"] = merged;
                            error.Item["version"] = remoteRecord.Version;
                        }
                        await error.UpdateOperationAsync(error.Item); 
                        // Inserts are requeued and every other operation kind is retried with the
                        // rewritten item.
                        return error.OperationKind == TableOperationKind.Insert ? HandleSyncErrorResult.Requeue : HandleSyncErrorResult.Retry;
                    }
                }

                var serverItem = error.Result?.ToObject<PushConflictDataObject>();
                var localItem = error.Item?.ToObject<PushConflictDataObject>();
                if (serverItem != null && localItem != null)
                {
                    if (error.TableName == CloudDataTypes.ProjectUser)
                    {
                        logger.Warn("If the user was inserted by the server then it takes precedence");
                        await error.CancelAndUpdateItemAsync(error.Result);
                        return HandleSyncErrorResult.Handled;
                    }

                    if (localItem.LocalUpdated > serverItem.LocalUpdated)
                    // If the local item was updated more recently, fetch the remote version before it's overwritten
                    {
                        logger.Warn($"The local {error.TableName} {Environment.NewLine} " +
                            $"{error.Item} {Environment.NewLine}" +
                            $"will override: {Environment.NewLine} {error.Result}");

                        // The local data is kept but stamped with the server's version so the next
                        // push passes the version check.
                        error.Item["version"] = serverItem.Version;
                        // A conflicting insert of the same id is requeued, and anything else is
                        // retried.
                        if (error.OperationKind == TableOperationKind.Insert && serverItem.Id == localItem.Id)
                        {
                            await error.UpdateOperationAsync(error.Item);
                            return HandleSyncErrorResult.Requeue;
                        }
                        else 
                        {
                            await error.UpdateOperationAsync(error.Item);
                            return HandleSyncErrorResult.Retry; 
                            // The continuation triggered by a retry always skips the failed row, so it won't try to re-push an item that would result in a version conflict.
                            // This is because the user could have updated the record since we hit the conflict in the first place,
                            // in which case our continuation eventually results in the same version conflict after the conflicting 
                            // record was already pushed.
                        }
                    }

                    if (localItem.LocalUpdated == serverItem.LocalUpdated) 
                    // If the remote and local items have the exact same timestamps AND the remote item has the same creation date,
                    // then we want to assume that the insert failed and ignore the version conflict.
                    {
                        // Equal timestamps alone are not enough. Only a delete with matching
                        // LocalCreated keeps the local operation, and every other tie falls
                        // through to the server copy.
                        if (serverItem.LocalCreated == localItem.LocalCreated
                            && error.OperationKind == TableOperationKind.Delete)
                        {
                            logger.Warn($"The version mismatch will be ignored because the local operation is deleting the item. Local: {error.Item} Remote: {error.Result}");
                            error.Item["version"] = serverItem.Version;
                            await error.UpdateOperationAsync(error.Item);
                            return HandleSyncErrorResult.Handled;
                        }
                    }

                    // By default, we should assume that the remote value is correct and update the queue operation to stay up-to-date
                    logger.Warn(
                        $"The {error.TableName} server item {Environment.NewLine} " +
                        $"{error.Result} {Environment.NewLine}" +
                        $"will override the local item: {Environment.NewLine} {error.Item}");
                    // The server wins whenever the local item is older, or the timestamps tie
                    // outside the delete case above.
                    await error.CancelAndUpdateItemAsync(error.Result);
                    return HandleSyncErrorResult.Handled;
                }
            }

            // Reached by every status not handled above, and also by a conflict whose server or
            // local payload is missing or fails to deserialize.
            logger.Warn($"Failed to handle {error.TableName} {error.OperationKind} push error {error.Status} rawResult: " + error.RawResult);
            logger.Error("Unhandled push error: " + error.Status.ToString());
            return new HandleSyncErrorResult(
               ExperiencedFatalError: true,
               ShouldNotifyUser: true,
               FatalErrorMessage: $"{error.TableName} Unknown {error.OperationKind} Push Error {error.Status} push status: {status}");
        }

        private static async Task<HandleSyncErrorResult> HandleSoftDeletedConflict(TableOperationError error, SynchronizableDataStorage storage, IDebugLogger logger)
        {
            // The id is read up front but used only for the RecordTypeTrait lookup.
            var recordTypeTraitId = error.Item.Value<string>("id")!;
            var message = await getMessage();

            logger.Info(message);
            logger.Error($"Failed to sync soft delete down for {error.TableName}");

            // The error is fatal and shown to the user, yet the push may continue past this row.
            return new HandleSyncErrorResult(
                ExperiencedFatalError: true,
                ShouldNotifyUser: true,
                FatalErrorMessage: message,
                AllowPushContinuation: true);
        
            async Task<string> getMessage()
            {
                switch (error.TableName)
                {
                    case CloudDataTypes.RecordType:
                        var recordTypeTrait = error.Item.ToObject<RecordTypeEntity>();
                        return $"Record type '{recordTypeTrait?.Name}' no longer exists in the cloud.";
                    case CloudDataTypes.Trait:
                        var trait = error.Item.ToObject<TraitEntity>();
                        return $"Field '{trait?.Name}' no longer exists in the cloud.";
                    case CloudDataTypes.RecordTypeTrait:
                        var lookedUpRecordTypeTrait = await storage.LookupAsync<Model.RecordTypeTrait>(recordTypeTraitId);
                        return $"Record type field {lookedUpRecordTypeTrait.MetaData?.NameOverride ?? lookedUpRecordTypeTrait.Trait.Name} no longer exists in the cloud.";
                    case CloudDataTypes.Record:
                        var record = error.Item.ToObject<RecordEntity>();
                        return $"Record {record?.Name} no longer exists in the cloud.";
                    case CloudDataTypes.Link:
                        var link = error.Item.ToObject<LinkEntity>();
                        return $"Record link ID {link?.Id} no longer exists in the cloud.";
                    case CloudDataTypes.Setting:
                        var setting = error.Item.ToObject<SettingEntity>();
                        return $"Project setting ID {setting?.Id} {setting?.Key} no longer exists in the cloud.";
                    case CloudDataTypes.TemplateData:
                        var template = error.Item.ToObject<TemplateDataEntity>();
                        return $"Template data ID {template?.Id} {template?.DataType} no longer exists in the cloud.";
                    case CloudDataTypes.ProjectUser:
                        var user = error.Item.ToObject<ProjectUserEntity>();
                        return $"Project user {user?.Name} no longer exists in the cloud.";
                    default:
                        // An unlisted table makes HandleError throw instead of returning a result.
                        throw new ArgumentOutOfRangeException(nameof(error.TableName), error.TableName, "Unexpected table name. Cannot un-delete record for push conflict");
                }
            }
        }
    }

/// <param name="ShouldReQueueItem">Should be set to true when an ongoing table operation has been completely encapsulated and not dependant on any debounce-able state.
/// Insert/Update operations that are un-authenticated or use a faulty version are known examples.
/// If false, or not set, then the operation is left as is.</param>
/// <param name="ShouldNotifyUser">If set to true, the user will see a toast stating the fataErrorMessage if any. If set to false, then the reason for failure
/// is silent to the user, or has it's own alert system for certain error types.</param>
/// <param name="ExperiencedFatalError">Should be obvious. If set to true, that creates the potential for orphaned rows in the local database and we don't advance the sync
/// time since there are no continuations to advance. In the event of false, but AllowPushContinuation is false as well (some error types), the sync time is left where it is, 
/// waiting for another change or a long-polling sync refresh to take care of what we couldn't do this time around.</param>
/// <param name="AllowPushContinuation">A string of changes to a single bond or series are likely to create foreign key violations 
/// in some series of the change of records. Even if the a conflict is handled, the continuation will skip those error-prone records.
/// False is used to stop the push in it's tracks, since a string of further updates will give us hundred of push errors, not doing anything to help the continuity of the
/// user's profile.</param>
/// <param name="ShouldRetry">Should be true in situations where we need to fix the state of the local data and re-push at the time of the error.</param>
public record HandleSyncErrorResult(
    bool ShouldReQueueItem = false,
    bool ShouldNotifyUser = false,
    bool ExperiencedFatalError = false, 
    string? FatalErrorMessage = null, 
    bool AllowPushContinuation = false,
    bool ShouldRetry = false)
{
    /// <summary>
    /// Handled is the only preset that lets the push continue. Requeue and Retry stop it unless a
    /// caller overrides them with a with-expression.
    /// </summary>
    public static HandleSyncErrorResult Handled => new(AllowPushContinuation: true);
    public static HandleSyncErrorResult Requeue => new(ShouldReQueueItem: true);
    public static HandleSyncErrorResult Retry => new(ShouldRetry: true);
}
