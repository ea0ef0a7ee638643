/*
 * Deletes records and record types from storage while respecting the links between records. For a
 * single record, PromptDelete asks for confirmation and ConfirmDelete runs the storage delete.
 * When other records block the delete, the user can pick ForceDelete, which unlinks the blockers
 * and then deletes with forced link removal. The storage delete goes through TryDeleteRelatedData,
 * then subsection checks, then removal of subsections and attachments, and removes the record
 * last. Deleting a record type walks its deletion tree, deletes every record of each type inside a
 * transaction, and then removes the template pieces. Delete results are (bool, blockers) tuples,
 * where the list names the records that prevented the delete.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.Messaging;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Messaging;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;
using DorneBex.DataSync.CloudSync;

namespace Galsanex.ViewModel;

public static partial class RecordDeletionManager
{
    /// <summary>
    ///     Prompts the user for confirmation then starts the deletion process.
    /// </summary>
    public static async Task PromptDelete(this RecordViewModel record)
    {
        // The Delete action runs ConfirmDelete, and the Cancel action calls NotifyDeleteAbort so
        // the view model learns that the user backed out.
        await UserNotification.ShowWarning(
            string.Format(StringResources.RecordDeletion_ConfirmFormat, record.FormName),
            string.Format(StringResources.RecordDeletion_TitleFormat, record.RecordName),
            NotificationAction.ForAction(
                () => ConfirmDelete(record),
                StringResources.Delete,
                true
            ),
            NotificationAction.ForAction(record.NotifyDeleteAbort, StringResources.Cancel, true));
    }

    /// <summary>
    ///     Deletes the <see cref="RecordViewModel" />. if there are related records a notification is shown to
    ///     confirm force deletion.
    /// </summary>
    private static async Task<bool> ConfirmDelete(RecordViewModel recordVm)
    {
        var record = recordVm.Record;
        var storage = recordVm.Storage;
        try
        {
            (bool, IReadOnlyList<Record>?) result;
            // The progress message is disposed when this block ends, so it covers only the storage
            // delete and is gone before any warning dialog below opens.
            await using (await ProgressMessage.ShowAsync().ConfigureAwait(false))
            {
                // This calls the Record overload with force false, so a record with blocking
                // relations comes back as (false, blockers) instead of being deleted. Because the
                // view model overload is not used, notifications are raised here.
                result = await record.DeleteRecord(storage);
            }

            if (result.Item1)
            {
                // Only a completed delete notifies the view model here; the blocked path leaves
                // notification to the action the user chooses next.
                recordVm.NotifyDeleted();
                return true;
            }

            // With exactly one blocker, the message names that record's type and name. Otherwise
            // the count is used, so three blockers produce the multiple-records format with 3.
            var du = result.Item2?.Count == 1
                ? string.Format(StringResources.RecordDeletion_RelatedSingleFormat, result.Item2.First().RecordType.Name,
                    result.Item2.First().Name, recordVm.RecordType.Name)
                : string.Format(StringResources.RecordDeletion_RelatedMultipleFormat, result.Item2?.Count, recordVm.RecordType.Name);
            // Force Delete hands the blocker list to ForceDelete, which runs later from the
            // action. This method therefore returns false even when the user goes on to force the
            // delete.
            await UserNotification.ShowWarning(
                string.Format(StringResources.RecordDeletion_CannotDeleteFormat, record.Name, du),
                StringResources.CannotDelete,
                NotificationAction.ForAction(() => recordVm.ForceDelete(result.Item2), StringResources.RecordDeletion_ForceDelete, true),
                NotificationAction.ForAction(recordVm.NotifyDeleteAbort, StringResources.Cancel, true)
            );
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from storage is reported to the user as the record
            // already being deleted, in an error with an empty title.
            recordVm.Storage.Logger.LogError(ex, "Failed to delete record");

            await UserNotification.ShowError(string.Format(StringResources.RecordDeletion_CannotDeleteAlreadyDeletedFormat, record.Name),
                "");
        }

        // False covers both a blocked delete and the error path.
        return false;
    }
    
    
    /// <summary>
    /// Unlinks every related record from this record, then deletes it with forced link removal.
    /// Its exceptions go to the notification action that runs it, not to the synchronization context.
    /// </summary>
    private static async Task ForceDelete(this RecordViewModel recordViewModel, IEnumerable<Record>? related)
    {
        var record = recordViewModel.Record;
        var storage = recordViewModel.Storage;
        var logger = recordViewModel.Storage.Logger;

        // Each blocker record's trait data is scanned for link values that point at the record
        // being removed.
        foreach (var subRecord in related)
        {
            var relationshipData = await subRecord.FetchRecordData();
            foreach (var data in relationshipData)
            {
                // Data that is not a link, or whose target ids do not include this record's id, is
                // left untouched.
                if (data.TraitData is not LinkTraitData linkTraitData ||
                    linkTraitData.TargetRecordIds.All(i => i != record.Id))
                {
                    continue;
                }

                // A link with several targets keeps its other targets. For example, targets [A,
                // this, B] are stored as [A, B], and the link survives.
                if (linkTraitData.TargetRecordIds.Count > 1)
                {
                    var relatedRecords = await linkTraitData.GetTargetRecords().ToListAsync();
                    var updatedRecords = relatedRecords.Where(r => r.Id != record.Id).ToList();
                    // If no other target loads, the loop falls through and removes the whole link
                    // instead of storing an empty list.
                    if (updatedRecords.Count > 0)
                    {
                        linkTraitData = linkTraitData with { TargetRecords = updatedRecords };
                        logger.LogWarning(
                            $"Force deleting {linkTraitData.Trait.Name} relationship list link on {subRecord.Name} that relates to {recordViewModel.RecordName}");
                        await storage.Update(linkTraitData, subRecord);
                        continue;
                    }

                    logger.LogDebug("All links would be removed from list, deleting the whole relationship");
                }

                logger.LogWarning(
                    $"Force deleting relationship {linkTraitData.Trait.Name} that relates to {recordViewModel.RecordName}");
                // For a subsection link, the record that holds the link is itself deleted with
                // force before its link data is removed.
                if (linkTraitData.Trait.ValueType == (int)TraitValueTypes.LinkValueTypes.Subsection)
                {
                    await subRecord.DeleteRecord(storage, true);
                }

                // Removing the link data means the blocker no longer references the record, so the
                // final delete below is not blocked by it.
                await storage.Delete(linkTraitData);
            }
        }

        logger.LogWarning($"Finishing force delete for {record.Name}");

        // The view model overload runs with force true and raises the deleted or aborted
        // notification itself.
        await recordViewModel.DeleteRecord(true);
    }

    public static async Task<(bool, IReadOnlyList<Record>?)> DeleteRecord(
        this RecordViewModel item, bool forceDeleteRelationalLinks = false)
    {
        // This wraps the storage delete so the view model always gets either a deleted or an
        // aborted notification. The storage result is returned unchanged.
        var deleteResult = await item.Record.DeleteRecord(item.Storage, forceDeleteRelationalLinks);
        if (deleteResult.Item1)
        {
            item.NotifyDeleted();
        }
        else
        {
            item.NotifyDeleteAbort();
        }

        return deleteResult;
    }

    /// <summary>
    ///     Delete the given record.
    /// </summary>
    public static async Task<(bool, IReadOnlyList<Record>? failures)> DeleteRecord(
        this Record recordToDelete, IDataStorage storage, bool forceDeleteRelationalLinks = false)
    {
        // The order matters. Related data is handled first, then subsections are checked for
        // blockers, and only then is anything owned by this record deleted. The record itself goes
        // last, so a failure partway leaves the record in place.
        var logger = storage.Logger;
        logger.LogDebug("Attempting deletion '{recordName}' {id}", recordToDelete.Name, recordToDelete.Id);
        // This step may already have deleted related-table rows or unlinked a subsection parent
        // before returning, even when later steps fail.
        var (success, details) = await TryDeleteRelatedData(recordToDelete, storage, forceDeleteRelationalLinks, logger);
        if (success is false)
        {
            return (false, details);
        }

        logger.LogInformation("Deleting {recordName}", recordToDelete.Name);
        var data = await recordToDelete.FetchRecordData().ConfigureAwait(false);
        logger.LogDebug("Deleting {Name} with {Count} trait data records", recordToDelete.Name, data.Count);
        // This pass only checks and deletes nothing, so a blocked subsection aborts before any
        // subsection or attachment of this record is removed.
        foreach (var l in data.OfType<RecordData<LinkTraitData>>())
        {
            var linkData = l.TraitData;
            // Only subsection links are checked; CheckForRelatedData fetches a target that is not
            // loaded yet.
            if (linkData.Trait.ValueType != (int)TraitValueTypes.LinkValueTypes.Subsection)
            {
                continue;
            }

            // A subsection target that is related to another record, besides this one, blocks the
            // whole delete. Its related records are returned as the blockers.
            var relatedDetails = await CheckForRelatedData(l, storage).ConfigureAwait(false);
            if (relatedDetails is { Count: > 0 })
            {
                logger.LogWarning(
                    $"{recordToDelete.Name} has sub-sections that have related records and cannot be deleted");
                return (false, relatedDetails);
            }
        }

        // This is the second pass. Subsection link targets are deleted recursively, other link
        // types are only logged, and attachments are deleted one by one by id.
        foreach (var relationshipData in data)
        {
            try
            {
                var traitData = relationshipData.TraitData;
                switch (traitData)
                {
                    case LinkTraitData relationship:
                        if (relationship.ValueType == TraitValueTypes.LinkValueTypes.Subsection)
                        {
                            // The subsection target is deleted without force. The result of that
                            // inner delete is not checked here.
                            await DeleteRelatedRecords(relationship, storage).ConfigureAwait(false);
                        }
                        else
                        {
                            logger.LogDebug(
                                "Link data '{displayText}' will be removed because '{recordName}' is being deleted",
                                relationship.DisplayText, recordToDelete.Name);
                        }

                        break;
                    case AttachmentTraitData attachmentTraitData:
                        logger.LogInformation("Deleting {Count} local attachments for record {Id}",
                            attachmentTraitData.ValuesCount, recordToDelete.Id);
                        for (var i = 0; i < attachmentTraitData.ValuesCount; i++)
                        {
                            var attachment = attachmentTraitData.Values[i].Id;
                            await storage.DeleteAttachment(attachment);
                        }

                        break;
                }
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to delete associated record data");
                // The exception is rethrown after logging, so the remaining trait data and the
                // record itself are not deleted.
                throw;
            }
        }

        // finally we need to remove and subsections that are referenced
        await storage.DeleteLocalAttachments(recordToDelete);
        // This query finds records whose SubsectionParentId is this record, which catches
        // subsections that no link trait data reached. Each one is deleted with force.
        var subsectionReferences = await storage
            .SearchRecords(new RecordQuery { SubsectionParentId = recordToDelete.Id });
        if (subsectionReferences.Count > 0)
        {
            logger.LogWarning("Found subsection references that were not included in the link trait data");
            foreach (var record in subsectionReferences)
            {
                await DeleteRecord(record, storage, true);
            }
        }

        // Storage delete of the record happens only after every dependent step above has completed
        // without throwing.
        await storage.Delete(recordToDelete).ConfigureAwait(false);
        logger.LogDebug($"Deleted {recordToDelete.Name}");
        return (true, null);
    }

    private static async Task<(bool, IReadOnlyList<Record>?)> TryDeleteRelatedData(Record recordToDelete,
        IDataStorage storage, bool forceDeleteRelationalLinks, ILogger logger)
    {
        // If no record type relates to this record's type, nothing can link to the record, so the
        // delete may go ahead.
        var relatedRecordTypes = await storage.GetRelatedRecordTypes(recordToDelete.RecordType).ConfigureAwait(false);
        if (relatedRecordTypes.Count <= 0)
        {
            logger.LogDebug($"No relationships exist to {recordToDelete.Name}");
            return (true, null);
        }

        if (forceDeleteRelationalLinks)
        {
            // With force, every link that points to the record is deleted before related records
            // are searched, so the search below should come back empty.
            await DeleteExternalLinks(recordToDelete, storage).ConfigureAwait(false);
        }

        // This search finds the records that are related to the one being deleted; any result
        // blocks the delete unless a case below clears it.
        var relatedRecords = await storage.SearchRecords(new RecordQuery { RecordId = recordToDelete.Id });
        if (relatedRecords.Count <= 0)
        {
            return (true, null);
        }

        // Related records that remain after a forced unlink are logged as an error. They are still
        // evaluated below instead of aborting here.
        if (forceDeleteRelationalLinks)
        {
            logger.LogError("Failed to delete all related data");
        }

        var traits = await storage.GetTraits(recordToDelete.RecordTypeId).ConfigureAwait(false);
        // Related-table links own the rows they list, so those rows may be deleted along with the
        // record.
        var relatedTableTraits = traits.Where(IsRelatedTableTrait).ToArray();
        var onlyRelatedTableData = false;
        if (relatedTableTraits.Any())
        {
            var recordTypeTraits = (await storage.GetRecordTypeTraits(recordToDelete.RecordTypeId).ConfigureAwait(false))
                .ToArray();
            var relatedTableRecordTypeIds = new List<string>();
            foreach (var relatedTableTrait in relatedTableTraits)
            {
                var recordTypeTrait = recordTypeTraits.FirstOrDefault(f => f.TraitId == relatedTableTrait.Id);
                if (recordTypeTrait != null)
                {
                    // The related type set on the record type trait takes precedence, and the
                    // trait's own related type is the fallback.
                    var relatedRecordTypeId = recordTypeTrait.RelatedRecordTypeId ?? recordTypeTrait.Trait.RelatedRecordTypeId;
                    relatedTableRecordTypeIds.Add(relatedRecordTypeId);
                }
            }

            // Every related record must belong to one of the related-table types. For example, two
            // rows of type T in a related table of type T are both deleted, and the method returns
            // true. A single related record of another type skips this branch entirely.
            if (relatedRecords.All(r => relatedTableRecordTypeIds.Contains(r.RecordTypeId)))
            {
                onlyRelatedTableData = true;
                logger.LogInformation($"All the data relating to {recordToDelete.Name} appears to be related table data.");
                foreach (var relatedRecord in relatedRecords)
                {
                    logger.LogDebug($"Deleting related table record {relatedRecord.Name}");
                    var result = await DeleteRecord(relatedRecord, storage).ConfigureAwait(false);
                    if (!result.Item1)
                    {
                        // The failed row's own blockers come first, followed by the row, so the
                        // caller can see both.
                        List<Record> failed = [.. result.Item2, relatedRecord];
                        logger.LogWarning(
                            $"{recordToDelete.Name} has {relatedRecords.Count} related records and cannot be deleted. Failed to delete: '{relatedRecord.Name}'");
                        return (false, failed);
                    }
                }
            }
        }

        if (onlyRelatedTableData)
        {
            return (true, null);
        }

        // A single related record that is this record's subsection parent does not block. The
        // parent's link to this record is removed and the parent is updated, so the delete can
        // proceed.
        if (relatedRecords.Count == 1 && relatedRecords[0].Id == recordToDelete.SubsectionParentId)
        {
            var parent = relatedRecords[0];
            var parentTraitData = await parent.FetchTraitData();
            var link = parentTraitData.First(kv =>
                kv.Value is LinkTraitData linkTraitData && linkTraitData.TargetRecordId == recordToDelete.Id);
            parent = parent.WithTraitDataDeleted(link.Key);
            await storage.Update(parent);
            return (true, null);
        }

        // In every other case the delete is blocked, and all related records are returned as a
        // list.
        List<Record> related = [.. relatedRecords];
        logger.LogWarning(
            $"{recordToDelete.Name} has {relatedRecords.Count} related records and cannot be deleted. First: {relatedRecords.First().Name}");
        return (false, related);
    }

    /// <summary>
    /// Related table links own the records they list.
    /// </summary>
    private static bool IsRelatedTableTrait(Trait trait) =>
        trait.DataType == DataType.Link && trait.ValueType == (int)TraitValueTypes.LinkValueTypes.RelatedTable;

    /// <summary>
    /// True when a required link of another record type to this one still holds data: deleting
    /// the records it links to would leave those records without a required value.
    /// </summary>
    private static async Task<bool> HasRequiredLinkedRecords(IDataStorage db, RecordType recordType, ILogger logger,
        IReadOnlyCollection<RecordTypeTrait> externalRelationships)
    {
        // Only required relationships count. The first one that still has any trait data makes the
        // method return true, and the remaining relationships are not checked.
        foreach (var relationship in externalRelationships.Where(r => r.Required))
        {
            var linkData = await db.GetTraitDatas(relationship).ConfigureAwait(false);
            if (linkData.Count > 0)
            {
                logger.LogWarning($"{recordType.Name} cannot be deleted because the required field {relationship.GetTraitName()} links to its records");
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Removes the fields of other record types that link to this one.
    /// </summary>
    private static async Task DeleteExternalRelationships(this ITemplateManager storage, RecordType recordType)
    {
        // Each record type trait on another type that links to this type is deleted through the
        // view model helper.
        var externalRelationships = await storage.GetExternalRelationships(recordType).ConfigureAwait(false);
        foreach (var relationship in externalRelationships)
        {
            await RecordTypeTraitItemViewModel.DeleteRecordTypeTrait(storage, relationship).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs the work in one transaction and returns its result; the behavior the work returns
    /// commits or cancels the transaction. A storage without transactions runs the work directly.
    /// </summary>
    private static async ValueTask<T> DoInTransaction<T>(this IDataStorage db,
        Func<CancellationToken, ValueTask<(T, TransactionCompletionBehavior)>> action)
    {
        // Storage without transactions runs the work with no cancellation token and discards the
        // returned behavior, so a Cancel there rolls nothing back.
        if (db is not ITransactionalStorage transactional)
        {
            return (await action(CancellationToken.None).ConfigureAwait(false)).Item1;
        }

        // The value is captured through the closure because the transactional call only takes the
        // completion behavior back. It holds default until the work has run.
        T result = default!;
        await transactional.DoInTransaction(async token =>
        {
            var (value, behavior) = await action(token).ConfigureAwait(false);
            result = value;
            return behavior;
        }).ConfigureAwait(false);
        return result;
    }

    private static async Task DeleteExternalLinks(Record recordToDelete, IDataStorage storage)
    {
        var logger = storage.Logger;
        // Each link to the record is deleted individually; logging precedes the loop even when no
        // links exist.
        var links = await storage.GetLinksToRecord(recordToDelete);
        logger.LogWarning($"Deleting all external relationships to {recordToDelete.Name}");
        foreach (var link in links)
        {
            logger.LogDebug($"Deleting link {link.Id}");
            await storage.Delete(link).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Receives a <see cref="RecordData{LinkTraitData}"/> that references the trait whose type is of subsection.
    /// Fetches the records that this subsection references. If the referenced record is empty or only
    /// references the record we're deleting we can continue with the deletion.
    /// </summary>
    /// <param name="relationshipData">The data object that is referenced by the record being deleted.</param>
    /// <param name="storage">The data storage to use to crawl deeper into the data that references the record.</param>
    /// <returns>The related records that prevent the deletion, or null if there are none.</returns>
    private static async Task<IReadOnlyList<Record>?> CheckForRelatedData(
        RecordData<LinkTraitData> relationshipData, IDataStorage storage)
    {
        var logger = storage.Logger;
        var linkTraitData = relationshipData.TraitData;
        // The target is fetched only when it is not already loaded. A target that is still missing
        // after the fetch is logged and treated as not blocking.
        if (linkTraitData.TargetRecord == null)
        {
            await linkTraitData.FetchTargetRecord();
        }

        if (linkTraitData.TargetRecord == null)
        {
            logger.LogError($"Failed to find related record id {linkTraitData.TargetRecordId} reference by relationship {linkTraitData.Id} ({relationshipData.Trait.Name})");
            return null;
        }
        var relatedDetails = await storage.SearchRecords(new RecordQuery { RecordId = linkTraitData.TargetRecord.Id });
        if (relatedDetails.Count > 0)
        {
            // A subsection whose only relation is the record being deleted does not block. If
            // another record also relates to it, for example giving a count of 2, both related
            // records are returned.
            if (relatedDetails.Count is 1 &&
                relatedDetails.First().Id == relationshipData.Record.Id)
            {
                return null;
            }

            logger.LogWarning($"Related subsection '{linkTraitData.TargetRecord.Name}' has {relatedDetails.Count} related records and cannot be deleted");
            return relatedDetails;
        }

        return null;
    }

    /// <summary>
    /// Receives a trait data object for a relationship trait and the storage to use for deleting this data.
    /// </summary>
    private static async Task DeleteRelatedRecords(LinkTraitData relationshipData, IDataStorage storage)
    {
        var logger = storage.Logger;
        // A subsection target that is not loaded is only logged, and nothing is deleted for it.
        var recordToDelete = relationshipData.TargetRecord;
        if (recordToDelete == null)
        {
            logger.LogWarning(
                $"Subsection related to {relationshipData.Trait.Name} with ID {relationshipData.TargetRecordId} does not exits locally");
            return;
        }

        logger.LogInformation($"Deleting related subsection '{recordToDelete.Name}'");
        await DeleteRecord(recordToDelete, storage);
    }
    
    /// <summary>
    ///     Deletes a record type and all objects that rely on it.
    /// </summary>
    public static async Task<bool> DeleteRecordTypeAndRecords(this ITemplateManager storage,
        RecordType recordType, ILogger logger, Action<string>? statusCallback)
    {
        // The record type and the types that depend on it are deleted in tree order. The first
        // failure stops the loop, and types deleted before it stay deleted.
        var recordTypesToDelete = await storage.GetRecordTypeDeletionTree(recordType).ConfigureAwait(false);
        foreach (var childRecordType in recordTypesToDelete)
        {
            var success = await InternalDeleteFormAndRecords(storage, childRecordType, logger, statusCallback).ConfigureAwait(false);
            if (success is not true)
            {
                logger.LogWarning($"Failed to delete child record type {childRecordType.Name} when attempting to delete {recordType.Name}");
                return false;
            }
        }

        try
        {
            // Observers are notified only after every type is gone. A failure while sending is
            // logged, and it does not change the true result.
            await WeakReferenceMessenger.Default.Send(new BulkOperationCompletedMessage());
        }
        catch (Exception e)
        {
            logger.LogError(e, $"Notifying observers that {recordType.Name} was deleted failed; the delete itself completed");
        }

        return true;
    }

    private static async Task<IEnumerable<RecordType>> GetRecordTypeDeletionTree(this ITemplateStorage storage,
        RecordType recordType)
    {
        // When there are no child types, the tree is just this type.
        var relatedRecordTypes =
            await storage.GetChildRecordTypes(recordType, true)
                .ConfigureAwait(false);
        if (relatedRecordTypes.Count is 0)
        {
            return [recordType];
        }

        var recordTypesToDelete = relatedRecordTypes.Append(recordType).ToList();
        // The list always holds at least the child types plus this type, so it is tree sorted and
        // then reversed to fix the deletion order.
        if (recordTypesToDelete.Count > 1)
        {
            var tree = recordTypesToDelete.TreeSort(true);
            tree.Reverse();
            recordTypesToDelete = tree;
        }

        return recordTypesToDelete;
    }

    /// <summary>
    ///     Deletes a records type and all the records that are available to this storage.
    /// </summary>
    private static async Task<bool> InternalDeleteFormAndRecords(ITemplateManager storage, RecordType recordType,
        ILogger logger, Action<string>? statusCallback)
    {
        logger.LogInformation($"Attempting to delete recordType {recordType.Name}");
        var sw = Stopwatch.StartNew();
        // Records are checked and deleted only while the data storage is active. Otherwise only
        // the template pieces below are removed.
        if (storage.IsDataStorageActive)
        {
            statusCallback?.Invoke(string.Format(StringResources.RecordDeletion_DeletingFormat, recordType.Name));
            var externalRelationships = await storage.GetExternalRelationships(recordType)
                .ConfigureAwait(false);

            var db = storage.GetDataStorage();
            var requiredLinkedRecordsExists =
                await HasRequiredLinkedRecords(db, recordType, logger, externalRelationships).ConfigureAwait(false);

            // A required link from another type that still holds data blocks this type. No records
            // are deleted in that case.
            if (requiredLinkedRecordsExists)
            {
                return false;
            }

            var deleteRecordsSucceeded =
                await db.DeleteAllRecordsForType(recordType, statusCallback).ConfigureAwait(false);
            // A failed record delete cancels the transaction and keeps the type in place.
            if (deleteRecordsSucceeded is false)
            {
                return false;
            }
        }

        // Template pieces are removed in dependency order: relationships, type trait assignments,
        // traits pointing at this type, template data, and the type last. A field whose delete is
        // cancelled, or whose data is kept in the type, keeps the type, which its link needs.
        await storage.DeleteExternalRelationships(recordType).ConfigureAwait(false);
        // False here stops before traits, template data and the type itself are removed. External
        // relationships have already been deleted by this point.
        if (!await storage.DeleteRecordTypeTraits(recordType).ConfigureAwait(false))
        {
            return false;
        }
        await DeleteRelatedTraits(storage, recordType).ConfigureAwait(false);
        await DeleteTemplateData(storage, recordType).ConfigureAwait(false);
        try
        {
            await storage.Delete(recordType).ConfigureAwait(false);
        }
        catch (InvalidOperationException e)
        {
            logger.LogWarning(e, $"Initial attempt to delete {recordType.Name} failed");
            
            // Failures for subsection types, and failures for deletes that are already queued, are
            // ignored. Any other failure is ignored only when the type is confirmed gone from the
            // store.
            if (recordType.IsSubsection || e.Message.Contains("delete operation on the item is already in the queue"))
            {
                logger.LogWarning("Ignoring deletion failure because it's already been requested");
            }
            else
            {
                var alreadyDeleted = await IsAlreadyDeleted(storage, recordType, logger).ConfigureAwait(false);
                if (alreadyDeleted)
                {
                    logger.LogWarning($"Ignoring deletion failure because {recordType.Name} is already gone from the store");
                }
                else
                {
                    // Rethrowing here preserves the original exception and stack for the caller.
                    throw;
                }
            }
        }

        logger.LogInformation($"RecordType {recordType.Name} deleted after {sw.ElapsedMilliseconds} ms");
        return true;
    }

    /// <summary>
    /// Checks whether the record type is no longer in the data storage after a failed deletion attempt.
    /// </summary>
    private static async Task<bool> IsAlreadyDeleted(ITemplateStorage storage, RecordType recordType, ILogger logger)
    {
        try
        {
            // Missing data storage, or any error during the check, counts as not deleted, so the
            // caller rethrows the original failure.
            var db = storage.GetDataStorage();
            if (db is null)
            {
                return false;
            }
            return !await db.Exists(GalsanexDataType.RecordType, recordType.Id).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, $"Could not confirm whether record type {recordType.Name} is still stored");
            return false;
        }
    }

    private static async Task DeleteTemplateData(ITemplateManager storage, RecordType recordType)
    {
        // Template data scoped to this record type is deleted one object at a time.
        var templateData =
            await storage.GetTemplateData(new TemplateDataQuery { RecordTypeId = recordType.Id });
        if (templateData.Count > 0)
        {
            storage.Logger.LogWarning(
                $"Deleting {templateData.Count} template data objects because record type {recordType.Id} is being deleted");
            foreach (var t in templateData)
            {
                await storage.Delete(t);
            }
        }
    }

    private static async Task DeleteRelatedTraits(ITemplateManager storage, RecordType recordType)
    {
        // Traits of any record type whose related record type is this one are deleted completely,
        // together with their template data.
        var relatedRecordTraits = await storage.GetTraits(new TraitQuery { RelatedRecordTypeId = recordType.Id });
        foreach (var trait in relatedRecordTraits)
        {
            storage.Logger.LogInformation(
                $"Deleting relationship trait {trait.Id} that directly reference record type being deleted {recordType.Id}");
            await DeleteTrait(storage, trait);
        }
    }

    /// <summary>
    /// Returns false when a field stays: its delete cancelled, or its data kept.
    /// </summary>
    private static async Task<bool> DeleteRecordTypeTraits(this ITemplateStorage storage, RecordType recordType)
    {
        var recordTypeTraits = await storage.GetRecordTypeTraits(recordType).ConfigureAwait(false);
        foreach (var recordTypeTrait in recordTypeTraits)
        {
            // The first field that stays ends the loop with false.
            if (!await RecordTypeTraitItemViewModel.DeleteRecordTypeTrait(storage, recordTypeTrait).ConfigureAwait(false))
            {
                return false;
            }
        }

        // The re-read confirms that no fields remain. A helper that reports success but still
        // keeps a field therefore still yields false.
        return (await storage.GetRecordTypeTraits(recordType).ConfigureAwait(false)).Count == 0;
    }

    private static async Task<bool> DeleteTraitIfNotBeingReferenced(ITemplateStorage storage,
        Trait trait)
    {
        // A trait that still has data is kept, and false is returned so the caller knows it was
        // not removed.
        var hasData = await storage.HasData(trait).ConfigureAwait(false);
        if (hasData)
        {
            storage.Logger.LogDebug("Trait is being referenced by existing data and cannot be deleted");
            return false;
        }

        storage.Logger.LogInformation(
            $"No other recordTypes reference the trait {trait.Name} so it will be removed completely");
        await DeleteTrait(storage, trait);
        return true;
    }

    private static async Task DeleteTrait(ITemplateStorage storage, Trait trait)
    {
        try
        {
            // Template data for the trait is deleted before the trait itself, including data that
            // is also tied to a record type.
            var templateData =
                await storage.GetTemplateData(new TemplateDataQuery { TraitId = trait.Id });
            if (templateData.Count > 0)
            {
                storage.Logger.LogWarning("Deleting associated trait template data");
                foreach (var t in templateData)
                {
                    if (t.RecordTypeId != null)
                    {
                        storage.Logger.LogWarning(
                            $"Deleting template data that is also associated with recordType {t.RecordTypeId}");
                    }

                    await storage.Delete(t).ConfigureAwait(false);
                }
            }

            await storage.Delete(trait).ConfigureAwait(false);
        }
        catch (InvalidOperationException e)
        {
            storage.Logger.LogWarning(e, $"Initial attempt to delete parent trait {trait.Name} failed");

            // A delete that is already queued, or an item missing from the offline store, counts
            // as done. Other invalid-operation failures are rethrown.
            if (e.Message.Contains("delete operation on the item is already in the queue") ||
                e.Message.Contains("is not in the offline store"))
            {
                return;
            }
            
            throw;
        }
    }

    private static async Task<bool> DeleteAllRecordsForType(this IDataStorage db, RecordType recordType,
        Action<string>? statusCallback)
    {
        var logger = db.Logger;
        // The records are only enumerated inside the transaction below, so reading and deleting
        // happen in the same work.
        var records = db.GetRecords(recordType).ConfigureAwait(false);

        logger.LogWarning("Deleting recordType " + recordType.Name + " and records");
        
        var count = 0;
        // The counter feeds the status text. For example, if the third record fails, the callback
        // has shown indexes 1, 2 and 3, and the method returns false.
        var result = await db.DoInTransaction(async _ =>
        {
            await foreach (var data in records)
            {
                var i = ++count;
                statusCallback?.Invoke(string.Format(StringResources.RecordDeletion_DeletingWithIndexFormat, recordType.Name, i));
                logger.LogDebug($"Deleting {data.Name}");
                var (success, details) = await DeleteRecord(data, db, true).ConfigureAwait(false);
                // A failed delete that reports blockers cancels the transaction. With
                // transactional storage, the deletes already made in this loop are then undone.
                if (!success && details is not null)
                {
                    var relatedData = details.FirstOrDefault();
                    logger.LogError($"Failed to delete {data.Name} because it had related data {relatedData?.Name}");
                    return (false, TransactionCompletionBehavior.Cancel);
                }
            }

            // Commit is returned only after every record has been deleted.
            return (true, TransactionCompletionBehavior.Commit);
        });

        return result;
    }
}
