/*
 * Keeps one shared instance per (data type, id) for the objects a storage hands out, so a fetched
 * entity updates the instance callers already hold instead of creating a new one. GetOrCreate and
 * Update both go through the entity's key, and TrackDomainObject sets the owning storage before
 * storing. Trait data ids are also mapped to the ids of their records, and that mapping is dropped
 * when the trait data is removed. Record type trees, traits and relationships sit in separate
 * dictionaries that callers clear through the Reset methods.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Storage.Model.Entity;

/// <summary>
/// The objects a storage has handed out, one instance per (type, id), so that updates reach every
/// holder; plus cached record type trees, record type traits and relationships, which are reset
/// when record types or record type traits change.
/// </summary>
internal class DataStorageCache
{
    private readonly IDebugLogger _logger;
    /// <summary>
    /// Identity map: a key holds at most one instance, and re-tracking the same key overwrites the
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<(GalsanexDataType, string), GalsanexObject> _objects = new();
    /// <summary>
    /// Maps a trait data id to the id of the record it was tracked under.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _traitDataRecordIds = new();
    /// <summary>
    /// Keyed by form id, with a null id stored and looked up under the empty string.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyCollection<RecordType>> _formTrees = new();
    private readonly ConcurrentDictionary<string, IReadOnlyCollection<RecordTypeTrait>> _formTraits = new();
    /// <summary>
    /// Indexes each record type trait by trait, record type and its position among traits with the
    /// same trait id.
    /// </summary>
    private readonly ConcurrentDictionary<RecordTraitKey, RecordTypeTrait> _formTrait = new();
    private readonly ConcurrentDictionary<string, (IReadOnlyList<RecordType>, IReadOnlyList<RecordTypeTrait>)> _relatedForms = new();

    public DataStorageCache(IDebugLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Requires the very same instance, so an equal-keyed but different object counts as untracked.
    /// </summary>
    public bool IsTracked(GalsanexObject galsanexObject) =>
        _objects.TryGetValue((galsanexObject.EntityType, galsanexObject.Id), out var tracked) && ReferenceEquals(tracked, galsanexObject);

    public bool HasCachedId(GalsanexDataType type, string id) => id != null && _objects.ContainsKey((type, id));

    public T TryGetCacheObject<T>(string id) where T : class => TryGetCacheObject<T>(GalsanexDataTypeExtensions.GetDataType(typeof(T)), id);

    public T TryGetCacheObject<T>(GalsanexDataType type, string id) where T : class =>
        id != null && _objects.TryGetValue((type, id), out var cached) ? cached as T : null;

    /// <summary>
    /// Tracks <paramref name="galsanexObject"/> for its owner (a storage, or the record holding trait data);
    /// an object already tracked under the same key is replaced. Returns whether it was not tracked before.
    /// </summary>
    public bool TrackDomainObject<T>(T galsanexObject, object owner) where T : GalsanexObject
    {
        var key = (galsanexObject.EntityType, galsanexObject.Id);
        // Re-tracking the instance already stored returns false, while a different instance under
        // the same key returns true.
        bool isNew = !_objects.TryGetValue(key, out var tracked) || !ReferenceEquals(tracked, galsanexObject);
        if (owner is Record record)
        {
            MapTraitDataId(record, galsanexObject.Id);
            // Trait data keeps a storage it already has and otherwise inherits the record's
            // storage.
            galsanexObject.Storage ??= record.Storage;
        }
        else if (owner is ICachedDataStorage storage)
        {
            galsanexObject.Storage = storage;
        }

        // The instance it replaces is not disposed here.
        _objects[key] = galsanexObject;
        return isNew;
    }

    /// <summary>
    /// Returns the tracked object for the entity, updated from it, or creates and tracks one.
    /// </summary>
    public async Task<T> GetOrCreate<T>(GalsanexEntityBase entity, ICachedDataStorage storage) where T : GalsanexObject
    {
        if (entity == null)
        {
            return null;
        }

        // The existing instance is refreshed in place, so every holder sees the new values; a type
        // that does not match T yields null.
        if (_objects.TryGetValue(entity.ToKey(), out var cached))
        {
            cached.Update(entity, storage);
            return cached as T;
        }

        var created = await entity.ToDomainObject(storage);
        if (created == null)
        {
            return null;
        }

        // The storage is passed as owner, so the new object's Storage is set to it.
        TrackDomainObject(created, storage);
        return created as T;
    }

    public Task<Record> GetOrCreate(RecordEntity entity, ICachedDataStorage storage) => GetOrCreate<Record>(entity, storage);

    /// <summary>
    /// Returns the tracked object with the id, or looks it up in the storage.
    /// </summary>
    public async Task<T> GetOrCreate<T>(string id, ICachedDataStorage storage) where T : GalsanexObject
        => TryGetCacheObject<T>(id) ?? await storage.LookupAsync<T>(id);

    /// <summary>
    /// Updates the tracked object of the entity, if there is one.
    /// </summary>
    public void Update(GalsanexEntityBase entity, ICachedDataStorage storage)
    {
        if (_objects.TryGetValue(entity.ToKey(), out var cached))
        {
            cached.Update(entity, storage);
        }
    }

    public bool TryRemove((GalsanexDataType, string) key, GalsanexObject expected = null, bool dispose = true)
    {
        // With an expected object, removal succeeds only if the stored value equals it, and the
        // assignment lets the disposal below use that object.
        bool removed = expected == null
            ? _objects.TryRemove(key, out var cached)
            : _objects.TryRemove(new KeyValuePair<(GalsanexDataType, string), GalsanexObject>(key, cached = expected));
        if (!removed)
        {
            return false;
        }

        // Removing trait data also forgets which record it belonged to.
        if (key.Item1 == GalsanexDataType.TraitData)
        {
            _traitDataRecordIds.TryRemove(key.Item2, out _);
        }

        if (dispose)
        {
            cached.Dispose();
        }

        return true;
    }

    public void MapTraitDataId(Record record, string traitDataId) => _traitDataRecordIds[traitDataId] = record.Id;

    public string TryGetRecordIdFromTraitDataId(string traitDataId) =>
        traitDataId != null && _traitDataRecordIds.TryGetValue(traitDataId, out var recordId) ? recordId : null;

    public IReadOnlyCollection<RecordType> TryGetFormTree(string formId, bool recurse) =>
        _formTrees.TryGetValue(formId ?? string.Empty, out var tree) && (recurse || tree.Count == 0) ? tree : null;

    public void AddFormTree(string formId, IReadOnlyCollection<RecordType> children) => _formTrees[formId ?? string.Empty] = children;

    public void ResetFormTreeCache() => _formTrees.Clear();

    public IReadOnlyCollection<RecordTypeTrait> TryGetFormTraits(string recordTypeId) =>
        _formTraits.TryGetValue(recordTypeId, out var traits) ? traits : null;

    public void CacheFormTraits(string recordTypeId, IReadOnlyCollection<RecordTypeTrait> recordTypeTraits)
    {
        _formTraits[recordTypeId] = recordTypeTraits;
        // Positions count up separately per trait id in collection order; for example, traits A,
        // B, A give indexes 0, 0 and 1.
        foreach (var group in recordTypeTraits.GroupBy(t => t.TraitId))
        {
            int index = 0;
            foreach (var recordTypeTrait in group)
            {
                _formTrait[new RecordTraitKey(recordTypeTrait.TraitId, recordTypeId, index++)] = recordTypeTrait;
            }
        }
    }

    public RecordTypeTrait TryGetFormTrait(RecordTraitKey key) => _formTrait.TryGetValue(key, out var recordTypeTrait) ? recordTypeTrait : null;

    public void ResetFormTraitCache(string recordTypeId)
    {
        _formTraits.TryRemove(recordTypeId, out _);
        // Takes a snapshot of the matching keys first, then removes each one, so only that record
        // type's per-trait entries go.
        foreach (var key in _formTrait.Keys.Where(k => k.RecordTypeId == recordTypeId).ToList())
        {
            _formTrait.TryRemove(key, out _);
        }
    }

    public void ResetFormTraitsCache()
    {
        _formTraits.Clear();
        _formTrait.Clear();
    }

    /// <summary>
    /// Keyed by the record type's id and cleared only by ResetRelatedFormsCache, not by the trait
    /// resets.
    /// </summary>
    public bool TryGetRelatedForms(RecordType recordType, out (IReadOnlyList<RecordType>, IReadOnlyList<RecordTypeTrait>) related) =>
        _relatedForms.TryGetValue(recordType.Id, out related);

    public void AddOrUpdateRelatedForms(RecordType recordType, (IReadOnlyList<RecordType>, IReadOnlyList<RecordTypeTrait>) relationships) =>
        _relatedForms[recordType.Id] = relationships;

    public void ResetRelatedFormsCache() => _relatedForms.Clear();
}
