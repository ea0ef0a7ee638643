/*
 * Collects the record types, traits, records and select-list template data produced while reading
 * an import source, keeping one object per key so repeated columns, forms and rows resolve to the
 * same instance. In Mapped mode, lookups fall back to storage by ID and then by reserved name, and
 * a record type that can't be found raises an error; in other modes new record types and traits
 * are built from the import descriptors. Callers resolve maps, records and traits through the Get
 * methods, may queue post-import actions, and then call Import, which turns the caches into a
 * BulkDataObjectImport, hands it to the importer and runs the queued actions afterward. The record
 * and post-import caches are cleared after each Import, while the record type, trait and template
 * caches stay.
 */
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Storage.Template;
using Galsanex.ViewModel;

namespace Galsanex.Data.Import;

internal sealed class ImportedDataMap
{
    /// <summary>
    /// Group parent given to record types created for top-level forms; when null they get none.
    /// </summary>
    private readonly RecordType _parent;
    private readonly Dictionary<TraitKey, Trait> _columnToTrait = new Dictionary<TraitKey, Trait>();
    /// <summary>
    /// Records keyed by descriptor ID from GetOrCreateRecord and by name from GetExistingRecord;
    /// both share this one dictionary, and Import clears it.
    /// </summary>
    private readonly Dictionary<string, MutableRecord> _featureToRecord = new Dictionary<string, MutableRecord>();
    /// <summary>
    /// Record type maps keyed by form ID or source descriptor ID; an ID is added once, and later
    /// requests reuse its map.
    /// </summary>
    private readonly Dictionary<string, ImportedRecordTypeMap> _recordTypeMaps = new Dictionary<string, ImportedRecordTypeMap>();
    /// <summary>
    /// Geo traits keyed by the field's reserved name exactly as given, without lowering it.
    /// </summary>
    private readonly Dictionary<string, Trait> _geoTraits = new Dictionary<string, Trait>();
    /// <summary>
    /// Template data keyed by ID, so a later entry with the same ID replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, TemplateData> _templateData = new Dictionary<string, TemplateData>();
    /// <summary>
    /// Run in the order added after the bulk import, then discarded.
    /// </summary>
    private readonly List<Func<IDataStorage, Task>> _postImportFunctions = new List<Func<IDataStorage, Task>>();

    public ImportedDataMap(IProjectStorage dataStorage, ImportMode importMode, ImportOperationBehavior importBehavior, RecordType parent = null)
    {
        Storage = dataStorage ?? throw new ArgumentNullException(nameof(dataStorage));
        ImportMode = importMode;
        ImportBehavior = importBehavior;
        _parent = parent;
    }

    internal IProjectStorage Storage { get; }

    public ImportMode ImportMode { get; }

    public ImportOperationBehavior ImportBehavior { get; }

    /// <summary>
    /// True as soon as any record type map has flagged multiple geometries.
    /// </summary>
    public bool MultiGeometryDetected => _recordTypeMaps.Values.Any(m => m.MultiGeometryDetected);

    public async Task<ImportedRecordTypeMap> GetMap(string formId, string parentRecordTypeId = null)
    {
        if (!string.IsNullOrEmpty(parentRecordTypeId))
        {
            // The parent form's map is resolved first, with the default parent as its own parent,
            // so the child record type can take the parent's immutable record type as its group
            // parent.
            var parentMap = await GetOrCreateMap(parentRecordTypeId, _parent);
            var parent = parentMap.RecordType;
            return await GetOrCreateMap(formId, parent.ToImmutableObject());
        }
        return await GetOrCreateMap(formId, _parent).ConfigureAwait(false);
    }

    public bool TryGetMap(string formId, out ImportedRecordTypeMap value)
    {
        if (formId == null)
        {
            // The `_recordTypeMaps` is a `Dictionary` which doesn't allow `null` as its
            // key, so just exit before the call (which will throw a `ArgumentNullException`
            // if `formId` is `null`.)
            value = null;
            return false;
        }
        return _recordTypeMaps.TryGetValue(formId, out value);
    }

    /// <summary>
    /// A cached map wins outright, so the parent passed on a later call has no effect on a form
    /// already seen.
    /// </summary>
    private async Task<ImportedRecordTypeMap> GetOrCreateMap(string formId, RecordType parentRecordType)
    {
        if (!_recordTypeMaps.TryGetValue(formId, out var formMap))
        {
            var recordType = await CreateOrFindRecordType(formId, parentRecordType);
            formMap = CreateRecordTypeMap(formId, recordType);
        }
        return formMap;
    }

    private ImportedRecordTypeMap CreateRecordTypeMap(string formId, RecordType recordType)
    {
        var map = new ImportedRecordTypeMap(recordType, this);
        _recordTypeMaps.Add(formId, map);
        return map;
    }

    private async Task<RecordType> CreateOrFindRecordType(string formId, RecordType parentRecordType)
    {
        RecordType form;
        // In Mapped mode the record type must already exist: first among the maps built so far,
        // compared by Name against formId, then in storage by ID and then by reserved name. A
        // warning is logged whenever the cache misses, even if storage then finds the record type.
        if (ImportMode == ImportMode.Mapped)
        {
            var formMap = _recordTypeMaps.Values.FirstOrDefault(m => m.RecordType.Name == formId);
            form = formMap?.RecordType.ToImmutableObject();
            if (form == null)
            {
                form = await Storage.LookupAsync<RecordType>(formId).ConfigureAwait(false) ?? await Storage.LookupReservedAsync<RecordType>(formId).ConfigureAwait(false);
                Storage.Logger.Warn($"Failed to find cached mapped record type {formId} {form?.Name}");
            }
            if (form == null)
            {
                throw new InvalidOperationException("Failed to find mapped record type");
            }
        }
        else
        {
            // Otherwise a new record type is built whose name and reserved name are both formId,
            // with a random color; the log line reports the Id it was given.
            form = new RecordType(formId, 68, SelectableIconsAndColors.GetRandomColor().HexColor, null) { GroupParent = parentRecordType, ReservedName = formId };
            Storage.Logger.Debug($"Creating record type to represent id: {formId} with new ID {form.Id}");
        }
        // A parent is only applied to a record type that is not active; an active one keeps its
        // existing group parent, and a warning is logged instead.
        if (parentRecordType != null)
        {
            if (!form.IsActive)
            {
                form = form with { GroupParent = parentRecordType };
            }
            else
            {
                Storage.Logger.Warn($"Cannot add parent record type to existing record type on import");
            }
        }
        return form;
    }

    internal async Task<MutableRecord> GetExistingRecord(string name)
    {
        // The name is tried as a record name, then as an ID, then as a reserved name; a hit is
        // made editable and cached under that name, so the next request skips storage. When all
        // three miss, null is returned and nothing is cached.
        if (!_featureToRecord.TryGetValue(name, out var record))
        {
            Storage.Logger.Info($"Relationship import requires search for record: {name}");
            var existing = await Storage.LookupRecordByName(name) ?? await Storage.LookupAsync<Record>(name).ConfigureAwait(false) ?? await Storage.LookupReservedAsync<Record>(name).ConfigureAwait(false);
            if (existing == null)
            {
                return null;
            }

            record = await existing.ToEditableObject();
            _featureToRecord[name] = record;
        }
        return record;
    }

    public bool TryGetRecord(ImportableRecordDescriptor descriptor, out MutableRecord record)
    {
        // Only checks the cache; nothing is looked up or created.
        return _featureToRecord.TryGetValue(descriptor.Id, out record);
    }

    public async Task<MutableRecord> GetOrCreateRecord(ImportableRecordDescriptor descriptor)
    {
        // A new record gets its record type through GetRecordType from the descriptor's source,
        // and keeps the descriptor ID as its reserved name, which is also its cache key.
        if (!_featureToRecord.TryGetValue(descriptor.Id, out var record))
        {
            var recordType = await GetRecordType(descriptor.Source);
            record = new MutableRecord(descriptor.Name, recordType)
            {
                ReservedName = descriptor.Id
            };
            _featureToRecord[descriptor.Id] = record;
        }
        // Runs for cached records too, so a record first stored with an empty name takes the
        // descriptor's name, while a non-empty name is never replaced here.
        if (string.IsNullOrEmpty(record.Name))
        {
            record.Name = descriptor.Name;
        }

        return record;
    }

    public async Task<RecordType> GetRecordType(ImportableSourceDescriptor descriptor)
    {
        // The source is looked up by its ID first and then by its name, since maps can be
        // registered under either.
        if (_recordTypeMaps.TryGetValue(descriptor.Id, out var formMap1))
        {
            return formMap1.RecordType.ToImmutableObject();
        }
        
        if (_recordTypeMaps.TryGetValue(descriptor.Name, out var formMap2))
        {
            return formMap2.RecordType.ToImmutableObject();
        }

        Storage.Logger.Warn($"Imported record type {descriptor.Name} ({descriptor.Id}) did not exist previously");
        // No parent is passed, and in Mapped mode this throws if the record type can't be found. A
        // record type that isn't active is renamed to the source name with the source ID as its
        // reserved name, and its map is registered under the ID.
        var form = await CreateOrFindRecordType(descriptor.Id, null);
        if (!form.IsActive)
        {
            form = form with
            {
                Name = descriptor.Name,
                ReservedName = descriptor.Id
            };
        }
        
        var formMap = CreateRecordTypeMap(descriptor.Id, form);
        return formMap.RecordType.ToImmutableObject();
    }

    public async Task<Trait> GetOrCreateGeoTrait(ImportableField field, GeoSpatialValueTypes geoType)
    {
        // In Mapped mode storage is searched by ID and then by reserved name; in any mode the
        // field's own trait is the fallback.
        if (!_geoTraits.TryGetValue(field.ReservedName, out var geoTrait))
        {
            if (ImportMode == ImportMode.Mapped)
            {
                geoTrait = await Storage.LookupAsync<Trait>(field.ReservedName).ConfigureAwait(false) ?? await Storage.LookupReservedAsync<Trait>(field.ReservedName).ConfigureAwait(false);
            }

            geoTrait ??= field.Trait;
            _geoTraits.Add(field.ReservedName, geoTrait);
        }

        // The field is pointed at the cached trait on every call, cache hits included.
        field.SetTrait(geoTrait);
        return geoTrait;
    }

    public async Task<Trait> GetExistingTrait(ImportableField field)
    {
        // This method never creates a trait; a field without a reserved name gets null at once.
        if (field.ReservedName == null)
        {
            return null;
        }
        // Keys combine the lowered reserved name with the data and value types, so "Depth" and
        // "depth" with the same types share one entry.
        var key = new TraitKey(field.ReservedName.ToLowerInvariant(), field.DataType, field.DataValueType);
        if (_columnToTrait.TryGetValue(key, out var trait))
        {
            return trait;
        }

        var reservedNameWithType = $"{field.ReservedName}_{field.DataType}";
        // Outside Mapped mode a cache miss leaves trait null, so null is returned. In Mapped mode
        // an active field trait is used as is; otherwise storage is searched by ID, by reserved
        // name, and by the reserved name with the data type appended.
        if (ImportMode == ImportMode.Mapped)
        {
            trait = field.Trait.IsActive ? field.Trait : await Storage.LookupAsync<Trait>(field.ReservedName).ConfigureAwait(false) ?? await Storage.LookupReservedAsync<Trait>(field.ReservedName).ConfigureAwait(false) ?? await Storage.LookupReservedAsync<Trait>(reservedNameWithType);
        }

        // A found trait whose data type differs from the field's is rejected and not cached.
        if (trait == null || trait.DataType != field.DataType)
        {
            return null;
        }
        _columnToTrait[key] = trait;
        return trait;
    }

    public async Task<Trait> GetOrCreateTrait(ImportableField field)
    {
        // ReservedName is lowered here without a null check, so it must be set before this call.
        var key = new TraitKey(field.ReservedName.ToLowerInvariant(), field.DataType, field.DataValueType);
        // A cache hit is reused only if its value type matches (or the field gives none) and its
        // name and metadata equal those of the field's trait; otherwise trait keeps the cached
        // value and the search continues.
        if (_columnToTrait.TryGetValue(key, out var trait) && (trait.ValueType == field.DataValueType || field.DataValueType == null) && field.Trait.Name == trait.Name && field.Trait.MetaData == trait.MetaData)
        {
            // Do not allow a field on a form with the same name and type (which already exists) to be overwritten
            field.SetTrait(trait);
            return trait;
        }
        var existingTrait = _columnToTrait.Values.FirstOrDefault(t => t.Id == field.Trait.Id);
        if (existingTrait != null)
        {
            // A field with the same ID has been encountered - this may happen if multiple fields are placed in the same
            // location on the same form. This can work, since the same field is used regardless of which column it comes
            // from; it can even work for different types, since the name is unique to the type.
            _columnToTrait[key] = existingTrait;
            return existingTrait;
        }

        // For example, reserved name "depth" becomes "depth_" followed by the data type's text;
        // this form is also tried in storage below.
        var reservedNameWithType = $"{field.ReservedName}_{field.DataType}";
        // In Mapped mode this replaces trait with the storage result, which may be null. In other
        // modes trait still holds what the first cache lookup returned, so a same-key cached trait
        // that failed the name or metadata test can still be reused below if its value type
        // matches.
        if (ImportMode == ImportMode.Mapped)
        {
            trait = await Storage.LookupAsync<Trait>(field.ReservedName).ConfigureAwait(false) ?? await Storage.LookupReservedAsync<Trait>(field.ReservedName).ConfigureAwait(false) ?? await Storage.LookupReservedAsync<Trait>(reservedNameWithType);
        }

        var newReservedName = field.ReservedName;
        if (trait != null)
        {
            if (trait.DataType == field.DataType && (trait.ValueType == field.DataValueType || field.DataValueType == null))
            {
                // By matching any reserved named traits to exactly match type too, we can point two columns in
                // different forms to the same trait, which allows proper subform and cross-sheet imports
                _columnToTrait[key] = trait;
                field.SetTrait(trait);
                return trait;
            }
            else
            {
                // The field's reserved name must contain the type; otherwise, we will fail to add this field to
                // the form, because a field with this reservedName already exists on a differently-typed form
                newReservedName = $"{newReservedName}_{field.DataType}";
            }
        }

        if (field is ImportableRelationshipField relationship)
        {
            // A relationship without a related record type ID resolves its related form through
            // GetMap, which may create a new record type. The resulting trait allows links to
            // existing records only, and replaces any metadata on the field's trait.
            var recordTypeId = relationship.RelatedRecordTypeId;
            if (recordTypeId == null)
            {
                var recordTypeMap = await GetMap(relationship.RelatedFormName).ConfigureAwait(false);
                // Record type may not exist yet - GetMap will create it in the database. When it is imported from the form tab,
                // the trait which references it will be updated to the correct ID.
                recordTypeId = recordTypeMap.RecordType.Id;
            }

            trait = relationship.Trait with { ReservedName = newReservedName, RelatedRecordTypeId = recordTypeId, MetaData = new() { RelationshipMetaData = new() { ExistingRecordsOnly = true } } };
            _columnToTrait[key] = trait;
        }
        else
        {
            // Other fields copy their trait with the reserved name, suffixed or not, a value type
            // derived from the field when the trait has none, and the field's metadata.
            trait = field.Trait with { ReservedName = newReservedName, ValueType = field.Trait.ValueType ?? ImportableField.GetValueType(field), MetaData = field.MetaData };
            _columnToTrait[key] = trait;
        }

        // Each select list item becomes template data tied to the new trait.
        if (field.MetaData?.SelectListItems != null)
        {
            foreach (var item in field.MetaData.SelectListItems)
            {
                var templateData = new SelectListData(item, trait);
                _templateData[templateData.Data.Id] = templateData.Data;
            }
        }

        field.SetTrait(trait);
        return trait;
    }

    public void AddTemplateData(TemplateData templateData)
    {
        _templateData[templateData.Id] = templateData;
    }

    public async Task Import(IDataObjectImporter objectImporter)
    {
        // The post-import actions run one after another, each given the importer's storage, only
        // after the bulk import finishes. Afterwards the action list and record cache are emptied;
        // maps, traits and template data are kept.
        var importableData = await GetImportableData();
        await objectImporter.ImportToDatabase(importableData).ConfigureAwait(false);
        foreach (var action in _postImportFunctions)
        {
            await action(objectImporter.Storage);
        }
        _postImportFunctions.Clear();
        _featureToRecord.Clear();
    }
    
    public void AddPostImportAction(Func<IDataStorage, Task> importAction)
    {
        _postImportFunctions.Add(importAction);
    }
    
    public async Task<BulkDataObjectImport> GetImportableData()
    {
        // The lambdas below fill these sets as they run, so each ToList must run before the next
        // query reads them: form IDs before traits, and trait IDs before record type traits.
        var recordTypeIds = new HashSet<string>();
        var traitIds = new HashSet<string>();
        // IDs which were imported but came from active data which was not exported to the project.
        var missingForeignKeys = new List<GalsanexObject>();
        var allForms = _recordTypeMaps.Values.Select(f =>
        {
            recordTypeIds.Add(f.RecordType.Id);
            // Every map's ID is recorded, but a record type whose original is active and which has
            // no changes is left out of the import.
            return f.RecordType.Original?.IsActive == true && !f.RecordType.GetHasChanges() ? null : f.RecordType.ToImmutableObject();
        }).Where(t => t != null).ToList();
        // Column and geo traits are merged with duplicates removed. A trait pointing at a record
        // type that no map holds goes to missingForeignKeys; the rest have their IDs recorded, but
        // only inactive ones are imported.
        var allTraits = _columnToTrait.Values.Concat(_geoTraits.Values).Distinct().Where(t =>
        {
            if (t.RelatedRecordTypeId != null && !recordTypeIds.Contains(t.RelatedRecordTypeId))
            {
                Storage.Logger.Warn($"Related Record Type id {t.RelatedRecordTypeId} is missing for Trait {t.Name}({t.Id})");
                missingForeignKeys.Add(t);
                return false;
            }
            traitIds.Add(t.Id);
            return !t.IsActive;
        }).ToList();
        // The result is one list of record type traits per map. A record type trait goes to
        // missingForeignKeys if its trait or its record type is neither in this import nor active,
        // or if its related record type is not among the maps; the others are imported only when
        // inactive.
        var allFormTraits = _recordTypeMaps.Values.Select(f => f.GetFormTraits().Where(t =>
        {
            // We cannot export a flag as unchanged in the record type due to the way that trait order works (if the order
            // matches, it gets exported as a new item in the array; uuid changes from the client perspective)
            if (!traitIds.Contains(t.TraitId) && !t.Trait.IsActive)
            {
                Storage.Logger.Warn($"Record type trait {t.GetTraitName()} ({t.Id}) missing associated trait ID {t.TraitId}");
                missingForeignKeys.Add(t);
                return false;
            }
            if (!recordTypeIds.Contains(t.RecordTypeId) && !t.RecordType.IsActive)
            {
                Storage.Logger.Warn($"Record Type id {t.RecordTypeId} is missing for Record type Trait {t.GetTraitName()}({t.Id})");
                missingForeignKeys.Add(t);
                return false;
            }

            if (t.RelatedRecordTypeId != null && !recordTypeIds.Contains(t.RelatedRecordTypeId))
            {
                Storage.Logger.Warn($"Related Record Type id {t.RelatedRecordTypeId} is missing for Record type Trait {t.GetTraitName()}({t.Id})");
                missingForeignKeys.Add(t);
                return false;
            }
            return !t.IsActive;
        }).ToList()).ToList();
        // Only inactive template data is imported.
        var templateData = _templateData.Values.Where(t => !t.IsActive).ToList();
        var records = new List<MutableRecord>();
        foreach (var record in _featureToRecord.Values)
        {
            // A record is included when it has no original, its original is inactive, or it has
            // changes; each is renamed through UpdateName first.
            if (record.Original?.IsActive != true || record.GetHasChanges())
            {
                await UpdateName(record);
                records.Add(record);
            }
        }

        return new BulkDataObjectImport(allForms, allTraits, allFormTraits, records, templateData) { MissingForeignKeys = missingForeignKeys };
    }

    private async Task UpdateName(MutableRecord record)
    {
        // Names are only recomputed in Mapped mode, from the record's trait data and its record
        // type name. A blank result leaves the name alone; otherwise the name is replaced unless
        // the result is the record type's default name and the record already has a name.
        if (ImportMode == ImportMode.Mapped)
        {
            try
            {
                var recordData = new List<(RecordTypeTrait formTrait, TraitDataBase data)>();
                foreach (var (key, value)  in await record.FetchTraitData())
                {
                    recordData.Add((key, value));
                }

                var newName = recordData.ComputeRecordName(record.RecordType.Name);
                if (string.IsNullOrWhiteSpace(newName))
                {
                    return;
                }

                if (RecordTypeExtensions.GetDefaultRecordName(record.RecordType.Name) != newName || string.IsNullOrEmpty(record.Name))
                {
                    record.Name = newName;
                }
            }
            catch (Exception e)
            {
                // Any exception is logged, and the record keeps the name it had.
                Storage.Logger.Warn($"Failed to determine mapped import record type name for {record.Name}", e);
            }
        }
    }

    public void UpdateTrait(Trait trait)
    {
        // Every cached column entry holding a trait with this Id is swapped for the new instance,
        // and one more entry is added under a key built from the lowered Id rather than a reserved
        // name. The geo entry, keyed by reserved name or by Id when the reserved name is null, is
        // replaced only if it already exists.
        var key = new TraitKey(trait.Id.ToLowerInvariant(), trait.DataType, trait.ValueType);
        foreach (var existingKey in _columnToTrait.Where(p => p.Value.Id == trait.Id).Select(p => p.Key).ToList())
        {
            _columnToTrait[existingKey] = trait;
        }
        _columnToTrait[key] = trait;
        if (_geoTraits.ContainsKey(trait.ReservedName ?? trait.Id))
        {
            _geoTraits[trait.ReservedName ?? trait.Id] = trait;
        }
    }

    /// <summary>
    /// As a record, the key compares by value across all three parts; callers lower the name first,
    /// so lookups ignore case.
    /// </summary>
    private record TraitKey(string ReservedName, DataType DataType, int? ValueType);
}
