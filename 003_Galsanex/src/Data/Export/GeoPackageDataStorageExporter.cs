/*
 * Copies project data into a new GeoPackage file, either wholesale through DataStorageExporter or
 * as a report built from an IReportDataGenerator. For a report, summary rows are written first and
 * then each table. For each table, the source record type, the traits behind its column headers
 * and its rows are recreated in the target, and each source id is recorded in a shared
 * ExportIdMap. Links and related record types whose targets are not written yet, and attachment
 * copies, are queued in PostProcessedExportActions and run after the tables, when those ids can be
 * resolved. Without metadata, galsanex_ tables and views are dropped and the file is vacuumed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Storage.Data;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitValueTypes;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Messaging;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using RecordTypeTrait = Galsanex.Storage.Model.RecordTypeTrait;

namespace Galsanex.Data.Export;

public partial class GeoPackageDataStorageExporter : DataExporter
{
    public GeoPackageDataStorageExporter(string filepath, IProjectStorage storage, IAppSettings appSettings, ILogger logger)
    {
        _appSettings = appSettings;
        _logger = logger;
        Filepath = filepath;
        Storage = storage;

        // Field initializers run before the constructor body, so _idMap already exists here, and
        // the deferred actions resolve ids through the same map the exporter fills.
        _deferredActions = new PostProcessedExportActions(_idMap, logger);
    }
    
    public const string RowIdColumn = "oid";

    private readonly IAppSettings _appSettings;
    /// <summary>
    /// Maps source ids of record types, traits, record type traits and records to their target ids,
    /// and report column headers to target record type traits. Mappings are only added, so later
    /// lookups and deferred actions see everything written so far.
    /// </summary>
    private readonly ExportIdMap _idMap = new();
    private readonly PostProcessedExportActions _deferredActions;
    private readonly ILogger _logger;

    /// <summary>
    /// Both flags are instance state set by ExportReport and read while traits and attachments are
    /// converted. A full export through ExportAllData does not consult them.
    /// </summary>
    private bool _includeAttachments = true;
    private bool _includeMetaData = true;
    /// <summary>
    /// Created lazily by the first deferred related-media write, and only used when attachments are
    /// included without metadata.
    /// </summary>
    private GeoPackageRelatedMediaWriter? _mediaWriter;

    public string Filepath { get; }
    public IProjectStorage Storage { get; }
    
    /// <summary>
    /// The project name in the target comes from the file name without its extension, so
    /// "exports/survey.gpkg" gives "survey". The finally block closes the target even when the copy
    /// throws.
    /// </summary>
    public async Task Export(bool includeMetaData = true)
    {
        AnalyticsWrapper.TrackEvent("Exporting GeoPackage");
        var name = Path.GetFileNameWithoutExtension(Filepath);
        var targetStorage = await CreateTargetStorage(name);
        try
        {
            await ExportAllData(targetStorage, includeMetaData);
        }
        finally
        {
            await targetStorage.CloseAsync();
        }
    }

    public async Task Export(IReportDataGenerator dataGenerator, bool includeMetaData = true, CancellationToken? cancellationToken = null)
    {
        // A missing token becomes CancellationToken.None, so the later checks never throw when
        // none was given.
        cancellationToken ??= CancellationToken.None;
        var targetStorage = await CreateTargetStorage(dataGenerator.ReportName);
        try
        {
            // Cancellation is checked only after the target file has been created, and the finally
            // block still closes it.
            cancellationToken.Value.ThrowIfCancellationRequested();
            await ExportReport(dataGenerator, includeMetaData, targetStorage, cancellationToken.Value);
        }
        finally
        {
            await targetStorage.CloseAsync();
        }
    }

    private async Task ExportReport(IReportDataGenerator dataGenerator, bool includeMetaData, IDataStorage targetStorage, CancellationToken cancellationToken)
    {
        // The flags are set before anything is written, so every trait and attachment conversion
        // below sees the options of this report.
        _includeAttachments = dataGenerator.IncludeExtras;
        _includeMetaData = includeMetaData;
        var primaryData = await dataGenerator.GetPrimaryData();
        if (primaryData?.Source is not null)
        {
            await ExportSummaryData(primaryData, targetStorage);
            cancellationToken.ThrowIfCancellationRequested();
        }

        var secondaryData = await dataGenerator.GetSecondaryData();
        if (secondaryData is { Length: > 0 })
        {
            foreach (var summaryData in secondaryData)
            {
                await ExportSummaryData(summaryData, targetStorage);
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        await ExportTableData(dataGenerator, targetStorage, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Deferred actions queued while an earlier pass was running wait for a later call, and
        // this call gives them that pass before cleanup runs.
        await _deferredActions.RunDeferredActions();
        // Metadata cleanup comes last, after the deferred actions that may still write attachment
        // rows.
        if (includeMetaData is false)
        {
            await CleanupMetaData(targetStorage);
        }
    }

    /// <summary>
    /// Writes a summary as a one-row table of its source record's type, one column per summary
    /// trait, the same way record tables are written. A summary without a source or traits is
    /// skipped.
    /// </summary>
    private async Task ExportSummaryData(IReportSummaryData summaryData, IDataStorage targetStorage)
    {
        var traitData = await summaryData.GetSummaryData();
        if (summaryData.Source is null || traitData is not { Count: > 0 })
        {
            return;
        }

        var headers = traitData
            .Where(d => d.Trait is not null)
            .Select(d => new RecordDataColumnHeader(RecordColumnHeaderType.Trait, d.Trait, d.TraitName, d.TraitIcon))
            .ToArray();
        var tableData = new ReportTableData(summaryData.Source.RecordType, headers);
        var row = new ReportRowData(summaryData.Source.ToViewModel(Storage), tableData.TableHeader);
        tableData.AddRow(row);

        // The summary goes through the same type and trait creation as table rows, so it shares
        // the target table and mappings of its record type.
        var targetRecordTypeId = await EnsureRecordTypeAndTraitsExist(targetStorage, tableData);
        var targetRecordType = await targetStorage.LookupAsync<RecordType>(targetRecordTypeId!);
        await ExportRow(targetStorage, targetRecordType, row);
    }

    /// <summary>
    /// Drops the galsanex__entity table, then every table and view whose name matches galsanex_%, and
    /// then runs VACUUM to reclaim the freed pages. In LIKE, the underscore matches any single
    /// character.
    /// </summary>
    private static async Task CleanupMetaData(IDataStorage targetStorage)
    {
        // galsanex__entity is dropped on its own first, and the LIKE pattern below also matches it
        // if it is still there.
        await targetStorage.ExecuteQueryAsync("galsanex__entity", "DROP TABLE IF EXISTS galsanex__entity");
        // Remove tables prefixed for meta data purposes
        var bows = await targetStorage.ExecuteQueryAsync("galsanex__entity",
            "SELECT name FROM sqlite_master WHERE type='table' AND name LIKE 'galsanex_%'");
        foreach (var bow in bows)
        {
            // Doubling ']' escapes it inside a bracket-quoted identifier, so a table named a]b is
            // dropped as [a]]b].
            var nom = bow["name"]?.ToString().Replace("]", "]]");
            await targetStorage.ExecuteQueryAsync("galsanex__entity", $"DROP TABLE IF EXISTS [{nom}]");
        }

        // And views
        bows = await targetStorage.ExecuteQueryAsync("galsanex__entity",
            "SELECT name FROM sqlite_master WHERE type='view' AND name LIKE 'galsanex_%'");
        foreach (var bow in bows)
        {
            var nom = bow["name"]?.ToString().Replace("]", "]]");
            await targetStorage.ExecuteQueryAsync("galsanex__entity", $"DROP VIEW IF EXISTS [{nom}]");
        }

        // VACUUM rewrites the file without the pages freed by the drops, so the exported file
        // shrinks.
        await targetStorage.ExecuteQueryAsync("galsanex__entity", "VACUUM;");
    }

    /// <summary>
    /// Full copy: DataStorageExporter copies everything, and metadata is only removed afterwards
    /// when it is not wanted.
    /// </summary>
    private async Task ExportAllData(GeoPackageDataStorage targetStorage, bool includeMetaData)
    {
        var exporter = new DataStorageExporter(Storage, targetStorage);
        await exporter.ExportAll();
        if (includeMetaData is false)
        {
            await CleanupMetaData(targetStorage);
        }
    }

    /// <summary>
    /// Returns the target record type id. A newly created type gets a trait for every header. An
    /// existing type only gets the headers that are not yet mapped to a record type trait of this
    /// type. A header mapped for a different record type still gets its own one here.
    /// </summary>
    private async Task<string?> EnsureRecordTypeAndTraitsExist(IDataStorage targetStorage, ReportTableData row)
    {
        var (created, newRecordTypeId) = await CreateTargetRecordTypeIfNotExists(targetStorage, row.TableType);
        if (created)
        {
            await CreateTableColumns(targetStorage, row, newRecordTypeId!);
        }
        else
        {
            foreach (var header in row.TableHeader)
            {
                if (_idMap.TryGetRecordTypeTrait(header, out var recordTypeTrait) &&
                    recordTypeTrait.RecordTypeId == newRecordTypeId)
                    continue;

                _logger.LogInformation("Creating record type trait to represent header: " + header.Text);
                await CreateRecordTypeTrait(targetStorage, row, newRecordTypeId!, header);
            }
        }

        return newRecordTypeId;
    }

    /// <summary>
    /// Returns (created, target id). A record type already in the map returns (false, its mapped
    /// id) without writing anything. Otherwise the copy is inserted and mapped, so repeated calls
    /// for the same type insert it once.
    /// </summary>
    private async Task<(bool, string?)> CreateTargetRecordTypeIfNotExists(
        IDataStorage targetStorage, RecordType recordType)
    {
        if (_idMap.TryGetId(recordType.Id, out var targetRecordTypeId))
        {
            return (false, targetRecordTypeId);
        }

        string? groupParentId = null;
        // A group parent is created first, recursively up its chain, so GroupParentId can point at
        // the target id. When the parent is already mapped, TryGetId itself fills groupParentId.
        if (recordType.GroupParentId is not null && _idMap.TryGetId(recordType.GroupParentId, out groupParentId) is false)
        {
            var groupParent = await recordType.FetchGroupParent();
            (_, groupParentId) = await CreateTargetRecordTypeIfNotExists(targetStorage, groupParent);
        }

        // The copy is given the source id, and its subsection parent is cleared because subsection
        // links are not carried into the target type.
        var newRecordType = recordType.Copy(recordType.Id) with
        {
            GroupParentId = groupParentId,
            SubsectionParentId = null
        };
        // With no reserved name, the source id is stored as the reserved name, so a type with id
        // "t1" and no reserved name is saved with ReservedName "t1".
        newRecordType = newRecordType with { ReservedName = recordType.ReservedName ?? recordType.Id };
        await targetStorage.Insert(newRecordType);
        var newRecordTypeId = newRecordType.Id;
        // The mapping is written only after the insert succeeds, so a failed insert leaves the
        // type unmapped and a later call tries again.
        _idMap.MapId(recordType.Id, newRecordTypeId);
        return (true, newRecordTypeId);
    }

    private async Task CreateTableColumns(IDataStorage targetStorage, 
        ReportTableData row, string newRecordTypeId)
    {
        foreach (var header in row.TableHeader)
        {
            await CreateRecordTypeTrait(targetStorage, row, newRecordTypeId, header);
        }
    }

    /// <summary>
    /// Creates the target trait and record type trait for one column header and maps the header to
    /// the result. There are three paths: a header with no trait, or an exploded one, gets a trait
    /// synthesized from the header text. A trait whose related record type is not exported yet is
    /// deferred. Any other trait is copied from the source.
    /// </summary>
    private async Task CreateRecordTypeTrait(
        IDataStorage targetStorage, ReportTableData row,
        string newRecordTypeId, RecordDataColumnHeader header)
    {
        if (_idMap.TryGetRecordTypeTrait(header, out var recordTypeTrait) &&
            recordTypeTrait.RecordTypeId == newRecordTypeId)
        {
            _logger.LogDebug("Record type trait for header was created preivously");
            return;
        }

        // A header mapped earlier for another record type supplies its target trait, which saves a
        // lookup when the synthesized trait already exists.
        var trait = recordTypeTrait?.Trait;
        if (header.Trait is null || header.Type == RecordColumnHeaderType.ExplodedTrait)
        {
            // With ensureUnique false, the same header text yields the same id, so columns named
            // alike in different tables share one target trait through the Exists check.
            var dataSyncId = IdMapper.GetDataSyncCompliantId(header.Text, ensureUnique: false);
            var exists = await targetStorage.Exists(GalsanexDataType.Trait, dataSyncId);
            if (exists is false)
            {
                // Only date, user, record name, metadata and exploded headers can reach this
                // point. A header of any other type without a trait throws
                // ArgumentOutOfRangeException.
                var dataTypes = header.Type switch
                {
                    RecordColumnHeaderType.Date => DataType.Date,
                    RecordColumnHeaderType.User => DataType.String,
                    RecordColumnHeaderType.RecordName => DataType.String,
                    RecordColumnHeaderType.RecordMetaData => DataType.String,
                    RecordColumnHeaderType.ExplodedTrait => GetExplodedTraitDataType(header),
                    _ => throw new ArgumentOutOfRangeException()
                };

                trait = new Trait(name: header.Text, dataTypes, id: dataSyncId);
                await targetStorage.Upsert(trait);
            }
            else
            {
                trait ??= await targetStorage.LookupAsync<Trait>(dataSyncId);
            }
        }
        else
        {
            // The related record type must already have a target id, because the copied trait has
            // to point at it.
            if (header.Trait.RelatedRecordTypeId is not null && 
                _idMap.TryGetId(header.Trait.RelatedRecordTypeId, out var relatedTargetRecordTypeId) is false)
            {
                _logger.LogWarning("{0} references related record type {1} {2} that is not yet included in export", 
                    row.TableType.Name, header.Text, header.Trait.RelatedRecordTypeId);
                // The action runs once the related type is mapped. It checks the mapping again
                // because another path may have created the record type trait in the meantime.
                // Until then the header stays unmapped, and ExportRow sends cells of rows written
                // before that through DeferRecordDataExportIfNecessary.
                _deferredActions.AddDeferredLinkAction(header.Trait.RelatedRecordTypeId, async _ =>
                {
                    if (_idMap.TryGetRecordTypeTrait(header, out recordTypeTrait) &&
                        recordTypeTrait.RecordTypeId == newRecordTypeId)
                        return;

                    await CreateRecordTypeTrait(targetStorage, row, newRecordTypeId, header);
                });
                return;
            }

            trait = await CreateTargetTraitFromSource(targetStorage, header.Trait);
        }

        if (trait is null)
        {
            _logger.LogWarning("Cannot create a record type trait target with out a target trait");
            return;
        }
        
        var targetRecordType = await targetStorage.LookupAsync<RecordType>(newRecordTypeId);
        if (targetRecordType is null)
        {
            _logger.LogWarning("Failed to create record type trait targeting record type {0}", newRecordTypeId);
            return;
        }

        // For trait headers, the source record type trait is fetched so its form settings are
        // copied.
        RecordTypeTrait? sourceRecordTypeTrait = null;
        if (header.Trait is not null)
        {
            sourceRecordTypeTrait = await Storage
                .GetRecordTypeTrait(row.TableType, header.Trait);
        }

        // Exploded columns hold one part of a value, so they get a plain record type trait instead
        // of a copy of the source one.
        var recordTypeTraitTarget = await InsertTargetRecordTypeTraitIfNotExists(targetStorage, targetRecordType, trait,
            header.Type == RecordColumnHeaderType.ExplodedTrait ? null : sourceRecordTypeTrait);
        // ExportRow finds the target record type trait of each cell through this header mapping.
        _idMap.MapHeaderToRecordTypeTrait(header, recordTypeTraitTarget);
    }
    
    /// <summary>
    /// Reuses the target record type trait mapped from the same source one, if it can still be
    /// looked up. Otherwise it copies the source one onto the target type with the new trait, or
    /// builds a fresh one when there is no source. Only copies made from a source are added to the
    /// id map.
    /// </summary>
    private async Task<RecordTypeTrait> InsertTargetRecordTypeTraitIfNotExists(IDataStorage targetStorage, 
        RecordType targetRecordType, Trait newTrait, RecordTypeTrait? sourceRecordTypeTrait = null)
    {
        if (sourceRecordTypeTrait is not null && _idMap.TryGetId(sourceRecordTypeTrait.Id, out var existingTargetId))
        {
            var existingRecordTypeTrait = await targetStorage.LookupAsync<RecordTypeTrait>(existingTargetId);
            if (existingRecordTypeTrait is not null)
                return existingRecordTypeTrait;
        }

        RecordTypeTrait? newRecordTypeTrait;
        if (sourceRecordTypeTrait is not null)
        {
            newRecordTypeTrait = sourceRecordTypeTrait
                .CopyToForm(targetRecordType)
                .UpdateTrait(newTrait) with {};
            newRecordTypeTrait = newRecordTypeTrait with { ReservedName = sourceRecordTypeTrait.ReservedName ?? sourceRecordTypeTrait.Id };
        }
        else
        {
            newRecordTypeTrait = new RecordTypeTrait(targetRecordType, newTrait);
        }

        // Related record type ids still hold source ids here. The related type is looked up in the
        // source and created in the target if needed. Only the record type itself is created
        // there, not its traits.
        if (newRecordTypeTrait.RelatedRecordTypeId is not null)
        {
            var relatedRecordType = await Storage.LookupAsync<RecordType>(newRecordTypeTrait.RelatedRecordTypeId);
            var (_, relatedTargetRecordTypeId) = await CreateTargetRecordTypeIfNotExists(targetStorage, relatedRecordType!);
            newRecordTypeTrait = newRecordTypeTrait with
            {
                RelatedRecordTypeId = relatedTargetRecordTypeId
            };
        }

        await targetStorage.Insert(newRecordTypeTrait);
        if (sourceRecordTypeTrait is not null)
            _idMap.MapId(sourceRecordTypeTrait.Id, newRecordTypeTrait.Id);
        
        return newRecordTypeTrait;
    }

    /// <summary>
    /// The target trait id comes from the trait name, not its source id, so source traits with the
    /// same name resolve to one target trait. When that trait exists already, it is looked up and
    /// returned, and no new id mapping is added.
    /// </summary>
    private async Task<Trait> CreateTargetTraitFromSource(IDataStorage targetStorage, Trait trait)
    {
        var dataSyncId = IdMapper.GetDataSyncCompliantId(trait.Name, ensureUnique: false);
        var exists = await targetStorage.Exists(trait.EntityType, dataSyncId);
        if (exists is false)
        {
            var newTrait = trait.Copy(dataSyncId);
            if (newTrait.RelatedRecordTypeId is not null)
            {
                // The related record type is taken from the trait if it is loaded, and otherwise
                // from the source storage. RelatedRecordType is then cleared so the target trait
                // holds only the remapped id.
                var relatedRecordType = newTrait.RelatedRecordType ?? (await Storage.LookupAsync<RecordType>(newTrait.RelatedRecordTypeId));
                var (_, relatedTargetRecordTypeId) = await CreateTargetRecordTypeIfNotExists(targetStorage, relatedRecordType!);
                newTrait = newTrait with
                {
                    RelatedRecordType = null,
                    RelatedRecordTypeId = relatedTargetRecordTypeId
                };
            }
            // As for record types, a missing reserved name falls back to the source trait id.
            newTrait = newTrait with { ReservedName = newTrait.ReservedName ?? trait.Id };
            // Without metadata, list traits are exported as single-valued.
            if (_includeMetaData is false && newTrait.IsListTrait())
            {
                newTrait = EnsureSingleValueExport(newTrait);
            }
            await targetStorage.Insert(newTrait);
            _idMap.MapId(trait.Id, newTrait.Id);
            trait = newTrait;
        }
        else
        {
            trait = await targetStorage.LookupAsync<Trait>(dataSyncId);
        }

        return trait;
    }

    /// <summary>
    /// Keeps all other metadata, and creates empty metadata when the trait has none, so the result
    /// always has IsMultiValue false.
    /// </summary>
    private static Trait EnsureSingleValueExport(Trait newTrait)
    {
        var metaData = newTrait.MetaData ?? new TraitMetaData();
        metaData = metaData with
        {
            IsMultiValue = false
        };
        newTrait = newTrait with
        {
            MetaData = metaData
        };
        return newTrait;
    }

    /// <summary>
    /// For a geospatial trait with a known value type, the exploded index is read as the index enum
    /// of point, line or polygon, and that enum gives the column type. Anything else, including an
    /// unlisted value type, logs a warning and falls back to the trait data type, or to String when
    /// the header has no trait.
    /// </summary>
    private DataType GetExplodedTraitDataType(RecordDataColumnHeader header)
    {
        if (header.Trait?.DataType == DataType.GeoSpatial
            && header.ExplodedIndex.HasValue
            && header.Trait.ValueType.HasValue)
        {
            switch (header.Trait.ValueType)
            {
                case (int)GeoSpatialValueTypes.Point:
                    return ((GeoPointExplodedIndexes)header.ExplodedIndex).GetDataType();

                case (int)GeoSpatialValueTypes.Line:
                    return ((GeoLineExplodedIndexes)header.ExplodedIndex).GetDataType();

                case (int)GeoSpatialValueTypes.Polygon:
                    return ((GeoPolygonExplodedIndexes)header.ExplodedIndex).GetDataType();
            }
        }
        
        _logger.LogWarning("Unknown exploded index data type: {0} {1}", header.Path.ToDisplayPath(), header.ExplodedIndex);
        return header.Trait?.DataType ?? DataType.String;
    }

    /// <summary>
    /// Turns a cell's stored source data into mutable data bound to the target trait. Returns null
    /// when the value has to wait for a deferred link, and the caller then leaves that trait unset
    /// on the record for now. Ids inside links are rewritten to target ids. Attachments are queued
    /// as deferred work, and select-list option values are replaced by their text.
    /// </summary>
    private async Task<IMutableTraitData?> ConvertTraitDataForExport(IDataStorage targetStorage, 
        RecordData recordData, RecordTypeTrait targetRecordTypeTrait, MutableRecord record)
    {
        var traitData = recordData.TraitData.Copy();
        var value = MutableTraitData.ToEditableObject(traitData);
        value.Trait = targetRecordTypeTrait.Trait;

        var link = value as MutableLinkTraitData;
        if (link is not null)
        {
            // The link is resolved now only when every linked id is already mapped. A single
            // unmapped id defers the whole value.
            if (link.Values.All(v => _idMap.TryGetId(v, out _)))
            {
                var targetRecordId = link.TargetRecordId;
                // Multi-value links are remapped here. For a single value, the target record is
                // taken from the target cache, and its ids are remapped only when the cache
                // misses.
                if (link.ValuesCount > 1)
                {
                    link.Values = link.Values.Select(_idMap.GetId).ToArray();
                }

                if (targetRecordId is not null)
                {
                    var mappedId = _idMap.GetId(targetRecordId);
                    var cachedRecord = targetStorage.TryGetFromCache<Record>(mappedId);
                    if (cachedRecord is not null)
                    {
                        link.TargetRecord = cachedRecord;
                    }
                    else if (link.ValuesCount == 1)
                    {
                        _logger.LogWarning("Failed to find cached instance of target record although it has been mapped");
                        link.Values = link.Values.Select(_idMap.GetId).ToArray();
                    }
                }
            }
            else
            {
                _logger.LogDebug($"Linked record {link.TargetRecordId}({link.TargetRecord?.Name}) does not yet exist in export data. Adding deferred link action");
                // The action is keyed by the link's own target id and runs once that record is
                // mapped. It captures the mutable record, whose Id ExportRow sets after inserting,
                // so the update below writes to the inserted target row.
                _deferredActions.AddDeferredLinkAction(link.TargetRecordId, async mappedId =>
                {
                    if (link.ValuesCount > 1)
                    {
                        // Values still unmapped when this runs are dropped. For example, with
                        // values [A, B] where only A was exported, the link keeps only A's target
                        // id.
                        link.Values = link.Values
                            .Select(v => _idMap.TryGetId(v, out var mappedValue) ? mappedValue : null)
                            .Where(v => string.IsNullOrEmpty(v) is false)
                            .ToArray()!;
                    }

                    link.TargetRecord = await targetStorage.LookupAsync<Record>(mappedId);
                    if (link.TargetRecord is not null)
                    {
                        _logger.LogDebug($"Updating record {record.Id} to include link to {link.TargetRecordId}({link.TargetRecord.Name})")
                        ;
                        record[targetRecordTypeTrait] = link;
                        await targetStorage.Update(record.ToImmutableObject());
                    }
                    else
                    {
                        _logger.LogWarning("Failed to find deferred link target");
                    }
                });

                return null;
            }
        }

        if (value is MutableAttachmentTraitData attachment && attachment.ValuesCount > 0)
        {
            // With attachments and metadata, the attachment entities are copied into the target
            // without their data and tied to the target record id. With attachments only, the
            // bytes are written as related media instead. With neither, nothing is written.
            if (_includeAttachments && _includeMetaData)
            {
                _deferredActions.AddDeferredAttachmentImport(async () =>
                {
                    foreach (var attachmentInfo in attachment.Values)
                    {
                        var localAttachment = await Storage.LookupAsync<Attachment>(attachmentInfo.Id);
                        if (localAttachment is null)
                        {
                            _logger.LogWarning($"Failed to find local attachment referenced by record {record.Id} attachment id: {attachmentInfo.Id} ({attachmentInfo.Name})");
                            continue;
                        }

                        _logger.LogDebug($"Export attachment " + attachmentInfo.Name);
                        localAttachment = localAttachment.UpdateWith(data: null!, recordId: record.Id);
                        await targetStorage.Insert(localAttachment);
                    }
                });
            }
            else if (_includeAttachments)
            {
                _deferredActions.AddDeferredAttachmentImport(async () =>
                {
                    _mediaWriter ??= new GeoPackageRelatedMediaWriter(targetStorage, _logger);
                    foreach (var attachmentInfo in attachment.Values)
                    {
                        var localAttachment = await Storage.LookupAsync<Attachment>(attachmentInfo.Id);
                        if (localAttachment?.Data is null)
                        {
                            _logger.LogWarning($"Failed to find local attachment referenced by record {record.Id} attachment id: {attachmentInfo.Id} ({attachmentInfo.Name})");
                            continue;
                        }

                        _logger.LogDebug($"Export related media attachment " + attachmentInfo.Name);
                        // The stored MIME type wins. Otherwise it is derived from the extension of
                        // the attachment name.
                        var mediaType = localAttachment.MimeType ?? Path.GetExtension(attachmentInfo.Name).ToMimeType();
                        // The media row id is derived from the target record id, which is set by
                        // the time deferred actions run.
                        var rowId = GeoPackageRelatedMediaWriter.GetRowIdFromRecordId(record.Id);
                        await _mediaWriter.WriteMediaAsync(record.RecordType.Id, rowId, localAttachment.Data, mediaType,
                            attachmentInfo.Name);
                    }
                });
            }
            
            // Thumbnails are kept only when both attachments and metadata are exported.
            if ((_includeMetaData is false || _includeAttachments is false) && attachment.Values.Any(a => a.Thumbnail is not null))
            {
                attachment.Values = attachment.Values.Select(a => a with { Thumbnail = null }).ToArray();
            }
        }
        else if (value is MutableStringTraitData {StringType: StringValueTypes.SelectList} stringOptionList &&
                 stringOptionList.ValuesCount > 0)
        {
            // listIndex follows the position of each value, so an option that cannot be resolved
            // can still get its own display text. For example, if the second of two values is
            // unknown, the display value at index 1 of Original is used.
            var listIndex = 0;
            var values = new List<string>();
            foreach (var stringValue in stringOptionList.Values)
            {
                // The option is looked up in the source storage under the source trait id, because
                // select lists belong to the source trait.
                var listData = await SelectListOptions.LookupListData(Storage, stringValue, recordData.Trait.Id);
                if (listData is not null)
                {
                    values.Add(listData.Value.Text);
                }
                else
                {
                    values.Add(stringOptionList.ValuesCount == 1
                        ? stringOptionList.DisplayText
                        : TraitDataRenderer.GetDisplayValueFromDisplayText(listIndex, stringOptionList.Original)
                    );
                }

                listIndex++;
            }

            if (values.Count > 0)
                stringOptionList.Values = values.ToArray();
        }
        
        return value;
    }

    /// <summary>
    /// Builds trait data from a cell's raw and display values, for exploded columns and cells
    /// without stored record data. A null raw value gives null, so the trait is left unset. A raw
    /// value of an unexpected type for Bool, Date, Blob or GeoSpatial falls through to generic
    /// trait data. Data types not listed throw.
    /// </summary>
    private IMutableTraitData? ConvertToTraitData(RecordDataCellViewModel value, Trait trait)
    {
        var rawValue = value.RawValue;
        if (rawValue is null)
        {
            return null;
        }

        switch (trait.DataType)
        {
            case DataType.String:
                // String columns store the display text as both the display value and the value.
                return new MutableStringTraitData(trait, value.DisplayValue, value.DisplayValue);

            case DataType.Number:
                if (rawValue is long[] longs)
                    return new MutableNumberTraitData(trait, value.DisplayValue, longs);
                
                // Convert.ToInt64 rounds a fractional value to the nearest integer, with halves
                // going to the even one: 3.7 becomes 4 and 2.5 becomes 2. A value that cannot be
                // converted throws.
                var lv = Convert.ToInt64(rawValue);
                return new MutableNumberTraitData(trait, value.DisplayValue, lv);

            case DataType.Decimal:
                if (rawValue is double[] doubles)
                    return new MutableDecimalTraitData(trait, value.DisplayValue, doubles);
                
                var dv = Convert.ToDouble(rawValue);
                return new MutableDecimalTraitData(trait, value.DisplayValue, dv);

            case DataType.Bool:
                if (rawValue is not bool boolValue)
                    goto case DataType.Link;
                
                return new MutableBoolTraitData(trait, value.DisplayValue, boolValue);

            case DataType.Date:
                switch (rawValue)
                {
                    case DateTimeOffset[] dates:
                        return new MutableDateTimeTraitData(trait, value.DisplayValue, dates);
                    
                    case DateTimeOffset dateTimeOffsetValue:
                        return new MutableDateTimeTraitData(trait, value.DisplayValue, dateTimeOffsetValue);

                    case DateTime dateTimeValue:
                        // A DateTime of Utc kind becomes offset zero, and one of Local or
                        // Unspecified kind takes the local offset.
                        return new MutableDateTimeTraitData(trait, value.DisplayValue, (DateTimeOffset)dateTimeValue);

                    case string stringValue:
                        // DateTimeOffset.Parse uses the current culture and throws on text it
                        // cannot parse.
                        return new MutableDateTimeTraitData(trait, value.DisplayValue, DateTimeOffset.Parse(stringValue));
                }
                
                goto case DataType.Link;

            case DataType.Blob:
                if (rawValue is byte[][] blobs)
                    return new MutableBlobTraitData(trait, value.DisplayValue, blobs);
                
                if (rawValue is byte[] blob)
                    return new MutableBlobTraitData(trait, value.DisplayValue, blob);
                
                goto case DataType.Link;

            case DataType.GeoSpatial:
                if (rawValue is GeospatialValue[] geospatialValues)
                {
                    return new MutableGeospatialTraitData(trait, value.DisplayValue, geospatialValues);
                }

                if (rawValue is GeospatialValue geospatialValue)
                {
                    return new MutableGeospatialTraitData(trait, value.DisplayValue, geospatialValue);
                }
                
                goto case DataType.Link;

            default:
                throw new ArgumentOutOfRangeException();

            case DataType.Link:
                return new MutableGenericTraitData(trait, value.DisplayValue, rawValue);
        }
    }

    /// <summary>
    /// Subsections are skipped unless their parent type still has the parent trait. The completion
    /// message is sent even when writing a table's rows fails or is cancelled.
    /// </summary>
    private async Task ExportTableData(IReportDataGenerator dataGenerator, IDataStorage targetStorage, CancellationToken cancellationToken)
    {
        RecordType? targetRecordType = null;
        await foreach (var table in dataGenerator.FetchData().WithCancellation(cancellationToken))
        {
            if (table.TableType.IsSubsection)
            {
                if (table.TableType.SubsectionParentId is null
                    || (await Storage.GetRecordTypeTraits(table.TableType.SubsectionParentId))
                    .FirstOrDefault(t => t.RelatedRecordTypeId == table.TableType.Id) is null)
                {
                    _logger.LogWarning($"Skipping subsection ({table.TableType.Id}:{table.TableType.Name}) record type export");
                    continue;
                }
            }

            // Types and traits are created before any row of the table, so the header mappings
            // that ExportRow needs exist except for deferred headers.
            var newRecordTypeId = await EnsureRecordTypeAndTraitsExist(targetStorage, table);
            targetRecordType = await targetStorage.LookupAsync<RecordType>(newRecordTypeId!);
            if (targetRecordType is null)
                throw new InvalidOperationException("Failed to export table " + table.TableType.Name);

            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                foreach (var row in table.RowData)
                {
                    await ExportRow(targetStorage, targetRecordType, row);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            finally
            {
                await WeakReferenceMessenger.Default.Send(new BulkOperationCompletedMessage());
            }
        }
        
        // Deferred actions run after every table is written, so links between tables can be
        // resolved against ids mapped in any of them.
        await _deferredActions.RunDeferredActions();
    }

    /// <summary>
    /// Builds a target record on the target type from the row key, fills a value for each cell
    /// whose header has a target record type trait, and then inserts or updates the row. Cells
    /// whose header is not mapped yet are deferred or dropped by DeferRecordDataExportIfNecessary.
    /// </summary>
    private async Task ExportRow(IDataStorage targetStorage, RecordType targetRecordType, ReportRowData row)
    {
        var record = new MutableRecord()
        {
            RecordType = targetRecordType,
            Name = row.RowKey.Name,
            Date = row.RowKey.Date,
            MetaData = row.RowKey.MetaData,
            Style = row.RowKey.Style,
            ReservedName = row.RowKey.ReservedName ?? row.RowKey.Id
        };

        // Cells may not be loaded yet, and they must exist before the loop reads them.
        if (row.IsRowLoaded is false)
        {
            await row.CreateRowAsync(true);
        }

        foreach (var value in row.Cells)
        {
            var recordData = value.RecordData;
            if (_idMap.TryGetRecordTypeTrait(value.Header, out var targetRecordTypeTrait) is false)
            {
                Storage.Logger.LogDebug($"Target record type trait for header {value.Header.Text} does not yet exist.");
                await DeferRecordDataExportIfNecessary(targetStorage, value, record);
                continue;
            }

            IMutableTraitData? data;
            // Stored record data keeps the full value, for example link ids, attachments and
            // option values. Exploded columns and cells without record data rebuild a value from
            // the cell instead.
            if (recordData is not null && value.Header.Type is not RecordColumnHeaderType.ExplodedTrait)
            {
                data = await ConvertTraitDataForExport(targetStorage, recordData, targetRecordTypeTrait, record);
            }
            else
            {
                data = ConvertToTraitData(value, targetRecordTypeTrait.Trait);
            }

            if (data is not null)
            {
                record[targetRecordTypeTrait] = data;
            }
        }

        // A row whose source id is already mapped, for example written earlier as a summary, is
        // updated under its existing target id instead of being inserted a second time.
        if (_idMap.TryGetId(row.RowKey.Id, out var localRowId))
        {
            Storage.Logger.LogWarning("Row {0} was previously exported", row.Result.RecordId);
            record.Id = localRowId;
            await targetStorage.Update(record.ToImmutableObject());
        }
        else
        {
            // The source creation and update times are kept on the inserted row.
            var actualRow = record.ToImmutableObject() with
            {
                LocalUpdated = row.RowKey.LocalUpdated,
                LocalCreated = row.RowKey.LocalCreated
            };
            await targetStorage.Insert(actualRow);
            // The new id is written back to the mutable record because deferred link and
            // attachment actions that captured it use that id when they run.
            record.Id = actualRow.Id;
            _idMap.MapId(row.RowKey.Id, record.Id);
        }
    }

    /// <summary>
    /// Handles a cell whose header has no target record type trait yet. It first tries the mapping
    /// of the cell's source record type trait. If the cell is a link, it defers the value until the
    /// link target is mapped. Otherwise the value is dropped, with a warning when it had display
    /// text.
    /// </summary>
    private async Task DeferRecordDataExportIfNecessary(IDataStorage targetStorage, RecordDataCellViewModel value, MutableRecord record)
    {
        // Returns true when a target record type trait was found. The value is applied to the
        // record then, though the conversion may itself defer it and leave it unset.
        var applyTargetRecordTypeTrait = async (RecordTypeTrait? targetRecordTypeTrait = null) =>
        {
            if (targetRecordTypeTrait is null &&
                _idMap.TryGetId(value.RecordData!.RecordTypeTrait.Id, out var originalTargetRecordTypeTrait))
            {
                targetRecordTypeTrait = await targetStorage.LookupAsync<RecordTypeTrait>(originalTargetRecordTypeTrait);
            }

            if (targetRecordTypeTrait is not null)
            {
                var data = await ConvertTraitDataForExport(targetStorage, value.RecordData!, targetRecordTypeTrait, record);
                if (data is not null)
                {
                    record[targetRecordTypeTrait] = data;
                }

                return true;
            }

            return false;
        };

        // Cells without record data cannot be converted from stored data and go straight to the
        // warning.
        if (value.RecordData is not null)
        {
            if (await applyTargetRecordTypeTrait(null))
                return;

            var traitData = value.TraitData as LinkTraitData;
            if (traitData is not null)
            {
                // An empty link has nothing to wait for, so it is dropped quietly.
                if (traitData.ValuesCount == 0)
                {
                    _logger.LogDebug("No target record IDs to add a deferred link for trait " + traitData.Trait.Name);
                    return;
                }

                _logger.LogDebug($"Deferring adding link from {record.Name} to {traitData.TargetRecord?.Name} until header is confirmed added");
                _deferredActions.AddDeferredLinkAction(traitData.TargetRecordId, async (recordId) =>
                {
                    _logger.LogInformation($"Updating record {record.Name} with deferred link {recordId}");

                    // By the time this runs, the header may have been mapped by a deferred
                    // CreateRecordTypeTrait. If it has not, the source id mapping is tried again.
                    _idMap.TryGetRecordTypeTrait(value.Header, out var recordTypeTrait);
                    if (await applyTargetRecordTypeTrait(recordTypeTrait))
                    {
                        // The record was already inserted without this value, so the deferred
                        // value is written with an update.
                        await targetStorage.Update(record.ToImmutableObject());
                    }
                    else
                    {
                        _logger.LogWarning($"Failed to update record {record.Name} to link to {recordId}");
                    }
                });
                return;
            }
        }

        if (string.IsNullOrEmpty(value.DisplayValue) is false)
        {
            _logger.LogWarning($"Failed to export record value {value.Header.Text}: {value.DisplayValue} for record {value.Parent?.Result.Name}");
        }
    }

    /// <summary>
    /// Creates the GeoPackage at Filepath, owned by the local user. Its geometries are written by
    /// the GeoPackage converter in WGS84, as they are stored.
    /// </summary>
    private async Task<GeoPackageDataStorage> CreateTargetStorage(string name)
    {
        var spatialServices = Storage.App.Ioc.Get<ISpatialReferenceServices>();
        var geoServices = new GeospatialDataConverter(spatialServices.Directory, new MicrosoftLoggerAdapter(_logger));

        var targetStorage = new GeoPackageDataStorage(_logger, geoServices);
        var user = ProjectUser.LocalUser;
        // The target's own SRID is written into the storage info, so the project records the
        // reference system that its geometries use.
        var newStorageInfo = new LocalStorageInfo(name, string.Empty,
            string.Empty, IsLocal: true, Filepath: Filepath, UserId: user.Id)
        {
            Srid = targetStorage.ProjectSrid
        };

        // The target must be created before any insert, which is why both Export methods call this
        // first.
        await targetStorage.Create(newStorageInfo, user);
        return targetStorage;
    }
    
    /// <summary>
    /// Handles cleanup and mapping of ids during export that are linked between each other. It contains a set of queues for
    /// deferred actions that must be executed after export can resolve the real ids to use
    /// </summary>
    private class PostProcessedExportActions
    {
        public PostProcessedExportActions(IdMapper idMap, ILogger logger)
        {
            _idMap = idMap;
            _logger = logger;
        }

        /// <summary>
        /// Runs every queued link action whose target id is now mapped, then every queued
        /// attachment action. A failure in one action is logged and the rest still run. The first
        /// failure is rethrown at the end.
        /// </summary>
        public async Task RunDeferredActions()
        {
            _logger.LogDebug("Executing any deferred export actions");
            Exception? error = null;
            // The snapshot lets actions queue new links while this pass runs. Those land in the
            // cleared dictionary and wait for the next call.
            var deferredLinks = _deferredLinks.ToList();
            _deferredLinks.Clear();
            foreach (var (originalTargetId, deferredActions) in deferredLinks)
            {
                // An unmapped target drops its actions, because the queue is cleared above.
                if (_idMap.TryGetId(originalTargetId, out var targetId))
                {
                    foreach (var updateDeferredLink in deferredActions)
                    {
                        try
                        {
                            await updateDeferredLink(targetId);
                        }
                        catch (Exception exc)
                        {
                            _logger.LogError(exc, "Failed to execute deferred link export");
                            // Only the first failure is kept for rethrowing, and later ones are
                            // only logged.
                            error ??= exc;
                        }
                    }
                }
                else
                {
                    _logger.LogWarning("Failed to add deferred link to " + originalTargetId);
                }
            }

            foreach (var deferredAction in _deferredActions)
            {
                try
                {
                    await deferredAction();
                }
                catch (Exception exc)
                {
                    _logger.LogError(exc, "Failed to execute deferred export action");
                    error ??= exc;
                }
            }

            // Attachment actions are cleared only after they have all run, so an action that
            // throws is not run again on a later call.
            _deferredActions.Clear();
            
            if (error is not null)
                throw error;
        }

        /// <summary>
        /// Actions are grouped by the source id of the record or record type they wait for, and
        /// they run in the order added once that id is mapped. A null id cannot be resolved, so the
        /// action is logged and discarded.
        /// </summary>
        public void AddDeferredLinkAction(string? originalLinkTargetId, 
            Func<string, Task> updateDeferredLinkAction)
        {
            if (originalLinkTargetId is null)
            {
                _logger.LogError("ID missing to original link target. Cannot add a deferred link");
                return;
            }
            
            _deferredLinks.TryGetValue(originalLinkTargetId, out var deferredActions);
            deferredActions ??= new List<Func<string, Task>>();
            deferredActions.Add(updateDeferredLinkAction);
            _deferredLinks[originalLinkTargetId] = deferredActions;
        }

        public void AddDeferredAttachmentImport(Func<Task> action)
        {
            _deferredActions.Add(action);
        }

        /// <summary>
        /// Link actions keyed by the source id they wait for. Each receives the mapped target id.
        /// </summary>
        private readonly Dictionary<string, List<Func<string, Task>>> _deferredLinks = new();
        /// <summary>
        /// Actions that need no id, used for attachment and media writes.
        /// </summary>
        private readonly List<Func<Task>> _deferredActions = new();
        private readonly IdMapper _idMap;
        private readonly ILogger _logger;
    }
}
