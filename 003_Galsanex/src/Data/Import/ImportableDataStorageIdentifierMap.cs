/*
 * Translates source identifiers into ids that pass the data sync id rules and caches the results,
 * so repeated lookups return the same id, field or descriptor. Both lookup methods go through
 * GetDataSyncCompliantId, which records mappings via MapId.
 */
using System;
using System.Collections.Generic;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Data.Import;

internal class ImportableDataStorageIdentifierMap
{
    private readonly Dictionary<string, string> _idMap = new();
    private readonly Dictionary<string, ImportableField> _importableFields = new();
    private readonly Dictionary<string, ImportableSourceDescriptor> _importableSources = new();

    public string GetDataSyncCompliantId(string sourceId, bool ensureUnique)
    {
        // A stored mapping is returned, except when uniqueness is requested and the stored id
        // equals the source id; then the id is normalized again.
        if (_idMap.TryGetValue(sourceId, out var id))
        {
            if (!ensureUnique || sourceId != id)
            {
                return id;
            }
        }

        id = !ensureUnique
            ? JsonSerializeHelper.ValidIdRegex.IsMatch(sourceId)
                ? sourceId
                : JsonSerializeHelper.NormalizeId(sourceId, false, true)
            : JsonSerializeHelper.NormalizeId(sourceId, true, false);
        if (id == null)
        {
            id = GalsanexId.New();
        }
        else if (id.Length > 32)
        {
            id = id[0] + id[^31..];
        }

        // Without ensureUnique, an id that came through unchanged is not stored, so later calls
        // recompute it.
        if (ensureUnique || sourceId != id)
        {
            MapId(sourceId, id);
        }

        return id;
    }

    public bool TryGetMappedId(string originalId, out string newId) => _idMap.TryGetValue(originalId, out newId);

    public void MapId(string originalId, string newId)
    {
        // Mapping again to the same value is allowed; mapping an id to a different value throws
        // ArgumentException.
        if (_idMap.TryGetValue(originalId, out var id) && id != newId)
        {
            throw new ArgumentException($"{originalId} has already been mapped to {id} and cannot be mapped to {newId}");
        }

        _idMap[originalId] = newId;
    }

    public ImportableField GetImportableField(RecordTypeTrait trait)
    {
        var id = GetDataSyncCompliantId(trait.TraitId, true);

        // Cached by the mapped id, so traits sharing a TraitId get the first field built.
        if (_importableFields.TryGetValue(id, out var importableField))
        {
            return importableField;
        }

        var newTrait = trait.Trait.Copy<Trait>(id);
        importableField = new ImportableField(trait.Trait.Name, id, trait.Trait.DataType,
            trait.Trait.ValueType, trait.Trait.Description);
        
        importableField.SetTrait(newTrait);

        _importableFields[id] = importableField;

        return importableField;
    }

    public ImportableSourceDescriptor GetOrCreateDescriptor(RecordType recordType, string sourceName)
    {
        // Cached by the original record type Id, so the first sourceName given for a record type
        // is kept.
        if (_importableSources.TryGetValue(recordType.Id, out var descriptor))
        {
            return descriptor;
        }

        descriptor = new ImportableSourceDescriptor(GetDataSyncCompliantId(recordType.Id, false), sourceName,
            recordType.Description);

        _importableSources[recordType.Id] = descriptor;
        return descriptor;
    }
}
