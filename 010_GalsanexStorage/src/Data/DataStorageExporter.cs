using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;

namespace Galsanex.Storage.Data
{
    /// <summary>
    /// Copies every item from Source into Target with fresh IDs, recording old-to-new IDs in one
    /// IdMapper shared by all steps. An instance keeps its map and deferred links after a run, so
    /// each export needs a new instance.
    /// </summary>
    public class DataStorageExporter
    {
        private readonly IdMapper _idMap = new IdMapper();
        /// <summary>
        /// Links whose target records were not yet copied when their owning record was inserted.
        /// Each entry keeps the source link, the trait it belongs to (may be null) and the source
        /// record, so the link can be rebuilt once all records exist.
        /// </summary>
        private readonly List<(LinkTraitData link, RecordTypeTrait? newTargetTrait, Record originalRecord)> _deferredLinks = new List<(LinkTraitData link, RecordTypeTrait? newTargetTrait, Record originalRecord)>();

        public DataStorageExporter(IDataStorage source, IDataStorage target)
        {
            Source = source;
            Target = target;
        }

        public IDataStorage Source { get; }

        public IDataStorage Target { get; }

        public async Task ExportAll()
        {
            // Export data in the order required to honor foreign key constraints:
            // 1) RecordTypes
            // 2) Traits
            // 3) RecordTypeTraits
            // 4) TemplateData
            // 5) Records (ordered by RecordType dependencies)
            // 6) Attachments
            // 7) Deferred links
            await CopyRecordTypes();
            // Traits are copied after record types because a trait's RelatedRecordTypeId is
            // translated through the map.
            await CopyTraits();
            // Record type traits need both the new record type and the new trait, so they must
            // follow both earlier steps.
            await CopyRecordTypeTraits();
            await CopyTemplateData();
            await CopyRecords();
            // Attachments are matched to records through the map, so records must already be
            // copied; attachments whose record was not copied are dropped.
            await CopyAttachments();
            // Runs last so that every record that can be copied already has a mapped ID.
            await CopyDeferredLinks();
        }

        private async Task CopyDeferredLinks()
        {
            if (_deferredLinks.Count == 0) return;

            Target.Logger.Info($"Re-applying {_deferredLinks.Count} deferred links");
            // All deferred updates share one bulk operation, completed after the loop; an
            // exception in between leaves it open.
            if (Target is IBulkOperationManager bulk) await bulk.StartBulkOperation();

            foreach (var (link, newTargetTrait, originalRecord) in _deferredLinks)
            {
                // Find the exported version of the original record
                if (!_idMap.TryGetId(originalRecord.Id, out string newRecordId))
                {
                    Target.Logger.Warn($"Failed to find new record to associate deferred link");
                    continue;
                }

                // Find the newly exported target records to link to
                var newTargetRecords = new List<Record>();
                foreach (var sourceTargetRecord in link.TargetRecordIds)
                {
                    if (!_idMap.TryGetId(sourceTargetRecord, out string newTargetRecordId))
                    {
                        Target.Logger.Error($"Failed to reapply deferred link");
                        // Stops collecting targets for this link; targets already found are still
                        // applied, so the link can end up with fewer targets than in the source.
                        break;
                    }
                    var newTargetRecord = await Target.LookupAsync<Record>(newTargetRecordId);
                    if (newTargetRecord != null) newTargetRecords.Add(newTargetRecord);
                    else Target.Logger.Error($"Failed to find new deferred link target");
                }

                // Make sure we have at least one new target record to add a deferred link for
                if (newTargetRecords.Count > 0)
                {
                    // Get the record with the deferred links
                    var record = await Target.LookupAsync<Record>(newRecordId);
                    if (record == null)
                    {
                        Target.Logger.Warn($"Failed to add deferred link to record {newRecordId}");
                        continue;
                    }

                    // Get the new trait to set the links on
                    RecordTypeTrait? newTrait = newTargetTrait;
                    // A null trait means the owning trait was not known during the record copy, so
                    // it is resolved through the mapped trait ID and the record's new record type.
                    if (newTrait == null)
                    {
                        if (!_idMap.TryGetId(link.TraitId, out string newTemplateId))
                        {
                            Target.Logger.Warn($"Failed find trait to add deferred link to record {newRecordId}");
                            continue;
                        }
                        var trait = await Target.LookupAsync<Trait>(newTemplateId);
                        if (trait == null)
                        {
                            Target.Logger.Warn($"Failed find trait to add deferred link to record {newRecordId}");
                            continue;
                        }
                        newTrait = await Target.GetRecordTypeTrait(record.RecordType, trait);
                        if (newTrait == null)
                        {
                            Target.Logger.Warn($"Failed find record type trait to add deferred link to record {newRecordId}");
                            continue;
                        }
                    }

                    // Create the new trait data
                    var newTraitValue = (link.Copy() with { TargetRecords = newTargetRecords }).WithTrait(newTrait!.Trait);

                    // Attach the new trait data to the source record
                    record = record.With(newTrait!, newTraitValue);

                    // Update the source record
                    await Target.Update(record);
                }
            }

            // Wrap up the bulk operation with the deferred links
            if (Target is IBulkOperationManager bulkManager) await bulkManager.CompleteBulkOperation();
        }

        private async Task CopyTraits()
        {
            var source = await Source.GetTraits(new TraitQuery());
            var currentLevel = source;
            // Each pass copies items whose referenced record type is already mapped and retries
            // the rest. An item whose reference is never mapped (missing or circular) is deferred
            // on every pass, so this loop never ends.
            while(true)
            {
                var deferredCopy = new List<Trait>();
                foreach (var trait in currentLevel)
                {
                    // Components that reference another record type need to keep track of the new ID
                    string? relatedRecordTypeId = null;
                    // A trait with no related record type is copied directly; otherwise it waits
                    // until that record type has a new ID.
                    if (trait.RelatedRecordTypeId != null && !_idMap.TryGetId(trait.RelatedRecordTypeId, out relatedRecordTypeId))
                    {
                        // Defer processing of this trait - the related record type was not already processed.
                        deferredCopy.Add(trait);
                        continue;
                    }

                    // Copy the attribute and insert it in to the target instance
                    var copy = trait.Copy() with 
                    {
                        RelatedRecordType = null,
                        RelatedRecordTypeId = relatedRecordTypeId,
                        ReservedName = trait.ReservedName ?? trait.Id
                    };
                    await Target.Insert(copy);
                    _idMap.MapId(trait.Id, copy.Id);
                }

                if (deferredCopy.Count > 0)
                {
                    currentLevel = deferredCopy;
                }
                else
                {
                    break;
                }
            }
        }

        private async Task CopyRecordTypes()
        {
            // The topological order usually puts parents first, so deferral is only a fallback. An
            // unresolvable parent makes the loop repeat forever.
            var source = await Source.GetRecordTypesSortedTopologically();
            var currentLevel = source;
            while (true)
            {
                var deferredCopy = new List<RecordType>();
                foreach (var type in currentLevel)
                {
                    // Record types may reference another record type with a sub-section or group relationship
                    string? subSectionParentId = null;
                    string? groupParentId = null;
                    if (type.SubsectionParentId != null && !_idMap.TryGetId(type.SubsectionParentId, out subSectionParentId))
                    {
                        // Defer processing of this record type - the related record type was not already processed.
                        deferredCopy.Add(type);
                        continue;
                    }
                    if (type.GroupParentId != null && !_idMap.TryGetId(type.GroupParentId, out groupParentId))
                    {
                        // Defer processing of this record type - the related record type was not already processed.
                        deferredCopy.Add(type);
                        continue;
                    }

                    // Copy the record type and insert it in to the target instance
                    var copy = type.Copy() with 
                    {
                        SubsectionParentId = subSectionParentId,
                        GroupParentId = groupParentId,
                        ReservedName = type.ReservedName ?? type.Id
                    };
                    await Target.Insert(copy);
                    _idMap.MapId(type.Id, copy.Id);
                }

                if (deferredCopy.Count > 0)
                {
                    currentLevel = deferredCopy;
                }
                else
                {
                    break;
                }
            }
        }

        private async Task CopyRecordTypeTraits()
        {
            var query = new RecordTraitQuery();
            var source = await Source.GetRecordTypeTraits(query);
            var currentLevel = source;
            while(true)
            {
                var deferredCopy = new List<RecordTypeTrait>();
                foreach (var trait in currentLevel)
                {
                    // Components that reference another record type need to keep track of the new ID
                    string? newRelatedRecordTypeId = null;
                    if (trait.RelatedRecordTypeId != null && !_idMap.TryGetId(trait.RelatedRecordTypeId, out newRelatedRecordTypeId))
                    {
                        // Defer processing of this record type - the related record type was not already processed.
                        deferredCopy.Add(trait);
                        continue;
                    }

                    // Copy the record type trait
                    var newRecordTypeId = _idMap.GetId(trait.RecordTypeId);
                    var newTraitId = _idMap.GetId(trait.TraitId);
                    var newTrait = await Target.LookupAsync<Trait>(newTraitId);
                    var newRecType = await Target.LookupAsync<RecordType>(newRecordTypeId);
                    if (newTrait == null || newRecType == null)
                    {
                        throw new InvalidOperationException("Failed to copy record type trait for export");
                    }
                    // Binds the copy to the target record type and trait so it no longer points at
                    // source objects.
                    var copy = trait.CopyToForm(newRecType).UpdateTrait(newTrait) with 
                    {
                        RelatedRecordTypeId = newRelatedRecordTypeId,
                        ReservedName = trait.ReservedName ?? trait.Id
                    };
                    await Target.Insert(copy);
                    _idMap.MapId(trait.Id, copy.Id);
                }

                if (deferredCopy.Count > 0)
                {
                    currentLevel = deferredCopy;
                }
                else
                {
                    break;
                }
            }
        }

        private async Task CopyTemplateData()
        {
            var query = new TemplateDataQuery();
            var source = await Source.GetTemplateData(query);
            var currentLevel = source;
            while (true)
            {
                // Nothing is ever added here, so the loop always runs a single pass.
                var deferredCopy = new List<TemplateData>();
                foreach (var data in currentLevel)
                {
                    // Copy the template data
                    var copy = data.Copy();
                    if (data.TraitId != null)
                    {
                        // GetId throws if the referenced trait or record type was never copied.
                        var newTraitId = _idMap.GetId(data.TraitId);
                        copy = copy with { TraitId = newTraitId };
                    }
                    if (data.RecordTypeId != null)
                    {
                        var newRecordTypeId = _idMap.GetId(data.RecordTypeId);
                        copy = copy with { RecordTypeId = newRecordTypeId };
                    }
                    copy = copy with { ReservedName = data.ReservedName ?? data.Id };

                    // Select List Data needs to be created using the trait to assign
                    // a new GUID to the options
                    if (copy.DataType == TemplateDataType.SelectableValue && copy.TraitId != null)
                    {
                        var options = copy.ToSelectListData();
                        var newTrait = await Target.LookupAsync<Trait>(copy.TraitId);
                        if (newTrait != null)
                        {
                            copy = new SelectListData(options.Value, newTrait).Data with 
                            { 
                                ReservedName = copy.ReservedName
                            };
                        }
                    }

                    // Insert the template data in to the target instance
                    await Target.Insert(copy);
                    // Maps the source ID to the final ID, which may be the rebuilt select-list
                    // item's ID rather than the first copy's.
                    _idMap.MapId(data.Id, copy.Id);
                }

                if (deferredCopy.Count > 0)
                {
                    currentLevel = deferredCopy;
                }
                else
                {
                    break;
                }
            }
        }

        private async Task CopyRecords()
        {
            // Get the record types from the source in dependency order
            var recTypes = await Source.GetRecordTypesSortedTopologically();
            // Record types are walked in dependency order so link targets in earlier types are
            // usually mapped before records that point at them.
            foreach(var recType in recTypes)
            {
                var newRecTypeId = _idMap.GetId(recType.Id);
                var newRecordType = await Target.LookupAsync<RecordType>(newRecTypeId);

                // For each of the record types, copy the records
                var source = Source.GetRecords(recType);
                Target.Logger.Info($"Copying {recType.Name} records");
                while (true)
                {
                    var deferredCopy = new List<Record>();
                    var copiedCount = 0;
                    // On later passes this enumerates only the deferred records of the current
                    // type. A pass that copies nothing ends the loop, leaving the remaining
                    // records uncopied.
                    await foreach(var record in source)
                    {
                        // Records may reference a sub-section record in the same record type
                        string? newSubSectionParentId = null;
                        if (record.SubsectionParentId != null && !_idMap.TryGetId(record.SubsectionParentId, out newSubSectionParentId))
                        {
                            // Defer processing of this record - the sub section record was not created yet
                            deferredCopy.Add(record);
                            continue;
                        }

                        // Change the record type of the record
                        if (newRecordType == null)
                        {
                            throw new InvalidOperationException("Failed to copy record for export");
                        }
                        // MigrateTraitData is called for each trait value so link data can be
                        // remapped or deferred while the record type changes.
                        var copy = await record.ChangeRecordType(newRecordType, Target, MigrateTraitData);

                        // Copy the record (with a new Id) and insert it in to the target instance
                        copy = copy.Copy() with { 
                            SubsectionParentId = newSubSectionParentId,
                            ReservedName = record.ReservedName ?? record.Id
                        };
                        await Target.Insert(copy);

                        // Keep track of the new Id
                        _idMap.MapId(record.Id, copy.Id);
                        copiedCount++;
                    }

                    if (deferredCopy.Count > 0 && copiedCount > 0)
                    {
                        source = deferredCopy.ToAsyncEnumerable();
                    }
                    else
                    {
                        if (deferredCopy.Count > 0)
                        {
                            Target.Logger.Warn($"Skipped {deferredCopy.Count} {recType.Name} records whose subsection parent could not be resolved");
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns (handled, value, trait). For link data, handled is true; a null value means the
        /// link is left off the record for now and queued for CopyDeferredLinks. Other data is
        /// returned unchanged with handled false.
        /// </summary>
        private async Task<(bool, TraitDataBase?, RecordTypeTrait?)> MigrateTraitData(TraitDataBase? data, RecordTypeTrait? trait, Record originalRecord)
        {
            // Link trait data references a record by ID
            if (data is LinkTraitData link)
            {
                var newTargetRecords = new List<Record>();
                foreach (var targetRecordId in link.TargetRecordIds)
                {
                    // One unmapped target defers the whole link, including targets that were
                    // already resolved.
                    if (!_idMap.TryGetId(targetRecordId, out string newTargetRecordId))
                    {
                        Target.Logger.Warn($"Target record {link.DisplayText} ({targetRecordId}) linked to by {trait?.RecordType.Name} {trait?.MetaData?.NameOverride ?? trait?.Trait.Name}: {originalRecord.Name} ({originalRecord.Id}) has not yet been exported");
                        // This deferred link cannot be added yet
                        _deferredLinks.Add((link, trait, originalRecord));
                        return (true, null, trait);
                    }
                    var newTargetRecord = await Target.LookupAsync<Record>(newTargetRecordId);
                    if (newTargetRecord == null)
                    {
                        Target.Logger.Warn($"Target record {link.TargetRecordId} linked to by {originalRecord.Name} has not yet been exported");
                        // This deferred link cannot be added yet
                        _deferredLinks.Add((link, trait, originalRecord));
                        return (true, null, trait);
                    }
                    newTargetRecords.Add(newTargetRecord);
                }

                // A link with no targets is kept as is.
                if (newTargetRecords.Count > 0) link = link with { TargetRecords = newTargetRecords };

                return (true, link, trait);
            };
            return (false, data, trait);
        }

        private async Task CopyAttachments()
        {
            int skip = 0;
            int batchSize = 10;
            while (true)
            {
                int currentBatch = 0;
                // Attachments are paged by skip count. Skipped attachments with no mapped record
                // still count toward the batch, so paging stays aligned with the source.
                await foreach(var attachment in Source.TryEnumerateLocalAttachments(skip, batchSize))
                {
                    currentBatch++;
                    if (_idMap.TryGetId(attachment.RecordId, out var recordId))
                    {
                        var newAttachment = attachment.UpdateWith(recordId: recordId);
                        await Target.Insert(newAttachment);
                    }
                }
                // A short batch means the source is exhausted; a source of exactly a multiple of
                // ten costs one extra empty query.
                if (currentBatch < batchSize) break;
                skip += currentBatch;
            }
        }
    }
}
