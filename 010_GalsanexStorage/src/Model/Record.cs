namespace Galsanex.Storage.Model;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;

public sealed record Record : GalsanexData, IRecord
{
    private bool? _archived;
    private BoundingBox? _boundingBox;
    private DateTimeOffset _date;
    private LazyTraitData _lazyTraitData;
    private Galsanex.Storage.Model.MetaData.RecordMetaData? _metaData;
    private string _name;
    private List<RecordData>? _recordData;
    private Galsanex.Storage.Model.MetaData.StyleMetaData? _style;
    private Record? _subsectionParent;
    private string? _subsectionParentId;

    internal Record(Galsanex.Storage.Model.Entity.RecordEntity entity, RecordType recordType, ICachedDataStorage storage) : base(entity, storage)
    {
        this._name = entity.Name;
        // Only the raw JSON is kept. Trait data is parsed and resolved on first use.
        this._lazyTraitData = new LazyTraitData(entity.TraitDataJson);
        this.RecordType = recordType;
    }

    /// <summary>
    /// Creates a new <see cref="Record"/> instance.
    /// </summary>
    /// <param name="name">Name of the new record.</param>
    /// <param name="recordType">RecordType the record is linked to.</param>
    /// <param name="traitData">Trait data entries to add to the record.</param>
    /// <param name="recordDate">Date of the record. Defaults to the current time.</param>
    public Record(
        string name,
        RecordType recordType,
        IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> traitData,
        DateTimeOffset? recordDate = null,
        string? id = null, Record? subsectionParent = null,
        IProjectUser? ownedBy = null) : base(
            entityType: GalsanexDataType.Record,
            ownedBy: ownedBy,
            id: id)
    {
        this._name = name;
        this.RecordType = recordType;
        // Only the instance is kept. SubsectionParentId is not derived from it.
        this._subsectionParent = subsectionParent!;
        this._lazyTraitData = new LazyTraitData(
            rawMetaData: traitData.Serialize(),
            deserializedTraitData: traitData.ToTraitDataCache())
        {
            CachedTraitData = traitData,
        };
        this.Date = recordDate ?? DateTimeOffset.Now;
    }

    public override string ToString() => $"Record {this.Id}:{this.Name}";

    /// <inheritdoc />
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Display the created data in the user's timezone
    /// </summary>
    public string DisplayCreated
    {
        // "d" is the short date pattern of the current culture.
        get => this.LocalCreated.ToLocalTime().ToString("d");
    }

    /// <summary>
    /// Display the date the record refers to in the user's timezone
    /// </summary>
    public string DisplayDate
    {
        get => this.Date.ToLocalTime().ToString("d");
    }

    /// <summary>
    /// Display when the data was last updated data in the user's timezone
    /// </summary>
    /// <remarks>
    /// Doesn't track changes to the trait data.
    /// </remarks>
    public string DisplayUpdated
    {
        get => this.LocalUpdated.ToLocalTime().ToString("d");
    }

    public IReadOnlyDictionary<RecordTypeTrait, TraitDataBase>? CachedTraitData
    {
        get => this._lazyTraitData.CachedTraitData;
        internal init
        {
            if (value is null)
            {
                // An empty raw string makes FetchTraitData return an empty result without touching
                // storage.
                this._lazyTraitData = new LazyTraitData(string.Empty);
                this._recordData = null;
            }
            else
            {
                this._lazyTraitData = new LazyTraitData(
                    rawMetaData: value.Serialize(),
                    deserializedTraitData: value.ToTraitDataCache())
                {
                    CachedTraitData = value,
                };
                this._recordData = null;
            }
        }
    }

    internal IReadOnlyDictionary<string, Galsanex.Storage.Model.Entity.TraitDataEntity> TraitDataEntities
    {
        get => this._lazyTraitData.TraitData;
    }

    internal string TraitDataJson
    {
        get => this._lazyTraitData.RawMetaData;
    }

    /// <summary>
    /// Indicates if the record is archived
    /// </summary>
    public bool? Archived
    {
        get => this._archived;
        init => this._archived = value;
    }

    /// <summary>
    /// Contains information about the geographic area that this record refers to (if any).
    /// </summary>
    public BoundingBox? BoundingBox
    {
        get => this._boundingBox;
        init => this._boundingBox = value;
    }

    /// <summary>
    /// The date of the record
    /// </summary>
    /// <remarks>
    /// When a loaded date trait is marked as the record date, its value is used instead.
    /// </remarks>
    public DateTimeOffset Date
    {
        get
        {
            if (this.CachedTraitData is not null)
            {
                foreach (var (trait, data) in this.CachedTraitData)
                {
                    if ((trait.MetaData?.DateMetaData ?? trait.Trait?.MetaData?.DateMetaData)?.IsRecordDate is true)
                    {
                        if (data is DateTimeTraitData dateTimeTraitData)
                        {
                            return dateTimeTraitData.Value;
                        }
                    }
                }
            }

            return this._date;
        }

        init => this._date = value;
    }

    /// <summary>
    /// RecordType the record is linked to.
    /// </summary>
    public RecordType RecordType { get; private set; }

    /// <summary>
    /// RecordTypeId of the RecordType this record is linked to
    /// </summary>
    public string RecordTypeId
    {
        get => this.RecordType?.Id!;
    }

    public Galsanex.Storage.Model.MetaData.RecordMetaData? MetaData
    {
        get => this._metaData;
        init => this._metaData = value;
    }

    public string Name
    {
        get => this._name;
        init => this._name = value;
    }

    /// <summary>
    /// Returns the color defined on the style property, or the color defined on the RecordType.
    /// </summary>
    public string Color
    {
        // A style without a color falls back to the RecordType, which must be set.
        get => this.Style?.Color ?? RecordType.Color;
    }

    /// <summary>
    /// Returns the icon id defined on the style, or the one defined on the RecordType
    /// </summary>
    public int Icon
    {
        get => this.Style?.Icon ?? this.RecordType.Icon;
    }

    /// <summary>
    /// Specifies a ui display style that overrides the defaults defined on the RecordType.
    /// </summary>
    public Galsanex.Storage.Model.MetaData.StyleMetaData? Style
    {
        get => this._style;
        init => this._style = value;
    }

    public string? SubsectionParentId
    {
        get => this._subsectionParentId;
        init => this._subsectionParentId = value;
    }

    public IReadOnlyDictionary<string, ITraitData> TraitData { get => this.GetTraitDataDictionary(); }

    /// <summary>
    /// A record has to be active to be considered active. This differs from the `IsActived` property,
    /// which just specifies if the record is deleted.
    /// </summary>
    internal override bool AllExistingRelatedObjectsAreActive => this.RecordType.IsActive &&
        this.CachedTraitData?
        .Keys
        .Any(x => !x.AllExistingRelatedObjectsAreActive) != true &&
        this._subsectionParent?.AllExistingRelatedObjectsAreActive != false;

    private Dictionary<string, ITraitData> GetTraitDataDictionary()
    {
        if (this.CachedTraitData is null)
        {
            // Both branches are keyed by RecordTypeTrait id. Values are entities before loading
            // and domain objects after, which WithTraitDataDeleted relies on.
            return this.TraitDataEntities
                .ToDictionary(k => k.Key, k => (ITraitData)k.Value);
        }

        return this.CachedTraitData.ToDictionary(k => k.Key.Id, v => (ITraitData)v.Value);
    }

    public async Task<IReadOnlyDictionary<RecordTypeTrait, TraitDataBase>> FetchTraitData()
    {
        if (this.CachedTraitData is null)
        {
            // Nothing is cached on this path, so every later call warns and returns a new empty
            // dictionary. A record without storage still returns empty here instead of throwing.
            if (string.IsNullOrEmpty(this._lazyTraitData.RawMetaData))
            {
                this.Storage?.Logger.Warn("No trait data found");
                return new Dictionary<RecordTypeTrait, TraitDataBase>();
            }

            if (this.Storage is null)
            {
                throw new InvalidOperationException($"Cannot lookup trait data on Record '{this.Name}' because it did not come from the storage");
            }

            var storage = Storage;
            var resultDictionary = new Dictionary<RecordTypeTrait, TraitDataBase>();

            IReadOnlyDictionary<string, TraitDataEntity> traitData;
            try
            {
                // The JSON is deserialized lazily, so invalid JSON first surfaces here. The empty
                // result is not cached, so the next call tries again.
                traitData = this._lazyTraitData.TraitData;
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                storage.Logger.Warn($"Record {this.Id} has invalid trait data json: {this._lazyTraitData.RawMetaData}");
                storage.Logger.Error("Record has invalid trait data JSON", ex);
                // Don't bother parsing more since the json is invalid.
                return new Dictionary<RecordTypeTrait, TraitDataBase>();
            }

            foreach (var (recordTypeTraitId, recordTypeTraitData) in traitData)
            {
                if (recordTypeTraitData.Deleted)
                {
                    // Trait data marked as deleted is not loaded.
                    continue;
                }

                // Lookup order: exact RecordTypeTrait id, then the fallback lookup, then any
                // RecordTypeTrait of this record type that refers to the same trait.
                var recordTypeTrait = await storage.LookupAsync<RecordTypeTrait>(recordTypeTraitId);
                if (recordTypeTrait is null)
                {
                    recordTypeTrait = await FallbackFormTraitLookup(storage, recordTypeTraitId);
                }

                if (recordTypeTrait is null)
                {
                    storage.Logger.Warn($"Failed to find RecordTypeTrait {recordTypeTraitId} referenced by record {this.Id}");
                    storage.Logger.Error($"Failed to lookup RecordTypeTrait referenced by Record");

                    var allRecordTypeTraits = await storage
                        .GetRecordTypeTraits(new RecordTraitQuery(recordTypeTraitData.TraitId, this.RecordTypeId));

                    // Fall back to a RecordTypeTrait of this record type that refers to the same trait.
                    recordTypeTrait = allRecordTypeTraits.FirstOrDefault();
                    if (recordTypeTrait is null)
                    {
                        // The app will have to ignore this entry for the time being.
                        storage.Logger.Error("RecordTypeTrait match not found for trait data");
                        continue;
                    }
                }

                var entity = recordTypeTraitData;
                // Only the in-memory copy gets the corrected DataType. The stored JSON keeps the
                // original value until the record is saved again.
                if (recordTypeTrait.Trait.DataType != recordTypeTraitData.DataType)
                {
                    storage.Logger.Error($"TraitData type {recordTypeTraitData.DataType} does not match RecordTypeTrait {recordTypeTrait.Trait.DataType}");

                    entity = recordTypeTraitData with
                    {
                        // Fix the data type to correspond to the expected data type.
                        DataType = recordTypeTrait.Trait.DataType,
                    };
                }

                // Entries that resolve to a RecordTypeTrait already loaded, for example through
                // the fallbacks above, are skipped.
                if (resultDictionary.ContainsKey(recordTypeTrait))
                {
                    storage.Logger.Warn($"Record {this.Id} has more than one trait data entry for RecordTypeTrait {recordTypeTrait.Id}");
                    continue;
                }

                // The original trait data id is mapped, which is the same id the entity copy
                // keeps.
                storage.Cache.MapTraitDataId(this, recordTypeTraitData.Id);
                resultDictionary.Add(recordTypeTrait, await storage.Cache.GetOrCreate<TraitDataBase>(entity, storage));
            }

            _ = this._lazyTraitData.CachedTraitData = resultDictionary;
        }

        return this.CachedTraitData ?? new Dictionary<RecordTypeTrait, TraitDataBase>();
    }

    private static async Task<RecordTypeTrait?> FallbackFormTraitLookup(ITemplateStorage storage, string key)
    {
        storage.Logger.Warn("Fallback RecordTypeTrait lookup for ID: " + key);
        // Backup strategies for the RecordTypeTrait Id not found. Intent is to produce an existing instance anyway and hope
        // that the app can still utilize it.
        string recordTypeTraitId = char.ToUpperInvariant(key[0]) + key[1..];
        var existingRecordTypeTrait = await storage.LookupAsync<RecordTypeTrait>(recordTypeTraitId) ?? await storage.LookupReservedAsync<RecordTypeTrait>(key);
        return existingRecordTypeTrait;
    }

    /// <summary>
    /// Gets the record's subsection parent if it
    /// is being looked up in a section based record type.
    /// </summary>
    /// <returns>A <see cref="Record"/> instance for the parent record. <c>null</c> if the record is not
    /// in a section.</returns>
    /// <remarks>
    /// In a DataRecordType, records are just related to each other, so a subsection does not "technically"
    /// have a SubsectionParent, except from the fact that it is a related object of the other record. In a
    /// SectionRecordType, the relationship is more explicit, since it's going to end up as a SubsectionParentID
    /// in the database rather than just a related object.
    /// </remarks>
    public async Task<Record?> FetchSubsectionParent()
    {
        if (this._subsectionParent is not null)
        {
            // If we've already got this, just redurn early.
            return this._subsectionParent;
        }

        if (this._subsectionParentId is null)
        {
            return null;
        }

        // Storage must be set when only the parent id is known. The looked-up parent is not
        // stored, so each call repeats the lookup.
        return await this.Storage.LookupAsync<Record>(this._subsectionParentId);
    }

    public async Task<IReadOnlyList<RecordData>> FetchRecordData()
    {
        // This is reset whenever the trait data is replaced: by the CachedTraitData init, OnCopy,
        // OnUpdate and Dispose.
        if (this._recordData is not null)
        {
            return this._recordData;
        }

        var traitData = await this.FetchTraitData();

        var result = new List<RecordData>();
        foreach (var entry in traitData)
        {
            result.Add(ToRecordData(entry));
        }

        this._recordData = result;
        return result;
    }

    /// <summary>
    /// Copies the this record, but replaces the trait data for the specified <see cref="RecordTypeTrait"/>
    /// </summary>
    /// <param name="recordTypeTrait">RecordTypeTrait defining the trait to overwrite</param>
    /// <param name="traitData">TraitData to write to the trait defined on the RecordTypeTrait</param>
    /// <returns>A new <see cref="Record"/> instance with the updated trait data.</returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown if the RecordType does not match.
    /// Thrown if the trait data is not for the specified recordTypeTrait.
    /// </exception>
    /// <remarks>
    /// To delete trait data, use <see cref="WithTraitDataDeleted"/> instead.
    /// </remarks>
    public Record With(RecordTypeTrait recordTypeTrait, TraitDataBase traitData)
    {
        if (recordTypeTrait.RecordTypeId != this.RecordTypeId)
        {
            throw new InvalidOperationException($"Record type must match. Cannot update record with recordType ID {this.RecordTypeId} with one that has RecordTypeId {recordTypeTrait.RecordTypeId}.");
        }

        if (traitData.TraitId != recordTypeTrait.TraitId)
        {
            throw new InvalidOperationException($"Cannot add {traitData.Trait.DataType} trait {traitData.Trait.Name} ({traitData.TraitId}) to {recordTypeTrait.Trait.DataType} recordTypeTrait {recordTypeTrait.Trait.Name} ({recordTypeTrait.TraitId})");
        }

        // The entity map is keyed by RecordTypeTrait id. The loaded cache is updated only if it
        // already exists; otherwise it stays null and is built from the new JSON later.
        var newTraitData = this._lazyTraitData.TraitData.ToDictionary(kv => kv.Key, kv => kv.Value);
        newTraitData[recordTypeTrait.Id] = traitData.Entity;

        Dictionary<RecordTypeTrait, TraitDataBase>? newCachedTraitData = null;

        if (this._lazyTraitData.CachedTraitData is not null)
        {
            newCachedTraitData = this._lazyTraitData.CachedTraitData.ToDictionary(kv => kv.Key, kv => kv.Value);
            newCachedTraitData[recordTypeTrait] = traitData;
        }

        // We'll set the storage to null so it doesn't consider this object to be part of
        // the storage, so it doesn't attempt to replace the instance later (it's meant to be
        // a temporary editing instance).
        return this with
        {
            _lazyTraitData = new LazyTraitData(newTraitData.Serialize(), newTraitData)
            {
                CachedTraitData = newCachedTraitData,
            },
            Storage = null,
            EventManager = new(),
            _recordData = null,
        };
    }

    /// <summary>
    /// Gets a custom metadata value using the specified key.
    /// </summary>
    /// <typeparam name="T">Value type to deserialize.</typeparam>
    /// <param name="key">Key of the custom metadata to fetch.</param>
    /// <returns>The deserialized value, default(T)/null if the key is not found.</returns>
    public T? GetCustomMetaData<T>(string key)
    {
        return this.MetaData.GetCustomMetaData<T>(key, this.Storage?.Logger);
    }

    public Task<MutableRecord> ToEditableObject() => MutableRecord.Create(this);

    /// <summary>
    /// Replaces the non-updated trait data with the specified trait data.
    /// </summary>
    /// <param name="data">Trait data object to update.</param>
    /// <returns>A new instance of <see cref="Record"/> instance with the trait data updated.</returns>
    /// <exception cref="InvalidOperationException">There is no existing trait data that needs to be replaced.</exception>
    public Record ReplaceTraitData(TraitDataBase data)
    {
        var traitData = this._lazyTraitData.TraitData;
        var newTraitData = new Dictionary<string, Galsanex.Storage.Model.Entity.TraitDataEntity>();
        var replaced = false;
        foreach (var (recordTypeTraitId, existingTraitData) in traitData)
        {
            // The match is by trait data id, not by RecordTypeTrait key. Every entry with that id
            // is replaced and stamped with the current time in Unix milliseconds.
            if (existingTraitData.Id == data.Id)
            {
                var entity = data.Entity with
                {
                    Updated = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                };
                newTraitData[recordTypeTraitId] = entity;
                replaced = true;
            }
            else
            {
                // Reuse the old value.
                newTraitData[recordTypeTraitId] = existingTraitData;
            }
        }

        if (!replaced)
        {
            throw new InvalidOperationException($"No existing {data.DataType} trait data found to replace or update");
        }

        // The new LazyTraitData has no loaded values, so FetchTraitData rebuilds them from the new
        // JSON. Storage is kept, unlike With.
        return this with
        {
            _lazyTraitData = new LazyTraitData(newTraitData.Serialize(), newTraitData),
            EventManager = new(),
            _recordData = null,
        };
    }

    protected override GalsanexObject OnCopy(GalsanexObject copy)
    {
        if (copy is Record recordCopy)
        {
            // Every copied entity gets a new GalsanexId, so the copy never shares trait data ids
            // with the source.
            var copied = recordCopy._lazyTraitData
                .ToDictionary(k => k.Key, v =>
                {
                    var entity = v.Value with
                    {
                        Id = GalsanexId.New(),
                    };
                    return entity;
                });

            var copiedRecord = recordCopy with
            { };

            copiedRecord._lazyTraitData = new LazyTraitData(copied.Serialize(), copied)
            {
                CachedTraitData = recordCopy._lazyTraitData.CachedTraitData?.ToDictionary(
                    k => k.Key,
                    v => v.Value.Copy<TraitDataBase>(GetId(v, copied)))
            };

            copiedRecord._recordData = null;
            // Unlike With, the copy stays attached to this record's storage.
            copiedRecord.Storage = this.Storage;

            return copiedRecord;
        }

        return base.OnCopy(copy);
    }

    private string GetId(KeyValuePair<RecordTypeTrait, TraitDataBase> original, Dictionary<string, TraitDataEntity> copied)
    {
        return copied[original.Key.Id].Id!;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the caches are released. The raw JSON stays, so the trait data can be reloaded.
            this._lazyTraitData.CachedTraitData = null;
            this._recordData = null;
        }

        base.Dispose(disposing);
    }

    internal override bool OnUpdate(Galsanex.Storage.Model.Entity.GalsanexEntity entity, ICachedDataStorage storage)
    {
        var typedEntity = (Galsanex.Storage.Model.Entity.RecordEntity)entity;
        // The record type may be set once when the current id is null. After that, any entity with
        // a different RecordTypeId is rejected.
        if (typedEntity.RecordTypeId != this.RecordTypeId && this.RecordTypeId is not null)
        {
            throw new InvalidOperationException($"RecordType ID cannot be changed for an existing record");
        }

        bool hasChanges = this._name != typedEntity.Name;
        this._name = typedEntity.Name;

        // The bounding box is replaced only when all four coordinates are present. If any is null,
        // the previous box is kept, not cleared.
        if (typedEntity.MinY is not null && typedEntity.MinX is not null && typedEntity.MaxY is not null && typedEntity.MaxX is not null)
        {
            var newBoundingBox = new BoundingBox(
                minY: typedEntity.MinY!.Value,
                minX: typedEntity.MinX!.Value,
                maxY: typedEntity.MaxY!.Value,
                maxX: typedEntity.MaxX!.Value
            );

            hasChanges = this._boundingBox != newBoundingBox || hasChanges;
            this._boundingBox = newBoundingBox;
        }

        var metaData = typedEntity.DeserializeMetaData();
        // These four fields are compared together and always assigned together.
        if (this._archived != typedEntity.Archived ||
            this._metaData != metaData ||
            this._date != typedEntity.RecordDate ||
            this._style != typedEntity.Style)
        {
            this._archived = typedEntity.Archived;
            this._metaData = metaData;
            this._date = typedEntity.RecordDate;
            this._style = typedEntity.Style;
            hasChanges = true;
        }

        if (this._subsectionParentId != typedEntity.SubsectionParentId)
        {
            hasChanges = true;
            this._subsectionParentId = typedEntity.SubsectionParentId;
            // The parent instance is taken only from the cache. When the id becomes null, the
            // previous instance is cleared.
            if (this._subsectionParentId is not null)
            {
                this._subsectionParent = storage.TryGetFromCache<Record>(this._subsectionParentId);
            }
            else
            {
                this._subsectionParent = null;
            }
        }

        // The trait data is rebuilt when the stored JSON differs, and also when any loaded value
        // is no longer active, even if the JSON is unchanged. Loaded values are kept and updated
        // where they can be, not thrown away.
        if (this._lazyTraitData?.RawMetaData != typedEntity.TraitDataJson ||
            this._lazyTraitData?.CachedTraitData?.Any(x => !x.Value.IsActive) == true)
        {
            hasChanges = true;
            var newTraitData = new LazyTraitData(typedEntity.TraitDataJson);

            // We need to compare the existing object's trait data with the new one, since
            // we may have been working with an unsaved change, and we want to preserve the
            // values we have in memory.
            if (this._lazyTraitData?.CachedTraitData is IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> oldData)
            {
                foreach (var (key, existingTraitData) in oldData)
                {
                    // Old and new entries are paired by RecordTypeTrait id. An old key that is
                    // missing from the new JSON is not disposed here. It only drops out because
                    // the cache is not reused below.
                    if (newTraitData.TryGetValue(key.Id, out var newData))
                    {
                        // The object is tracking some trait data. We'll update it from the entity so that we don't
                        // have to throw away the cached objects.
                        if (existingTraitData.Id == newData.Id)
                        {
                            existingTraitData.Update(newData, storage);
                            if (newData.Deleted)
                            {
                                // If the new trait data is marked as deleted, we'll treat the data
                                // as having been removed from this record.
                                existingTraitData.Dispose();
                            }
                            else
                            {
                                // This will ensure that replacing the trait data will also update the value in
                                // this record. [See ReplaceTraitData()]
                                storage.Cache.TrackDomainObject(existingTraitData, this);
                            }
                        }
                        else
                        {
                            // We might be replacing it with another object in the same place.
                            // We'll dispose the old object, it's like it didn't exist 
                            if (!existingTraitData.Entity.Deleted)
                            {
                                storage.Logger.Warn($"Trait Data ID is being changed to {newData.Id} but previous value {existingTraitData.Id}({existingTraitData.DisplayText}) was not deleted");
                            }

                            storage.Logger.Debug($"{key.Trait.Name} TraitData object ID changed for record {this.Name}({this.Id}) from {existingTraitData.Id} to {newData.Id}");
                            existingTraitData.Dispose();
                        }
                    }
                }

                // The old cache is reused only if the key sets match exactly and no old value is
                // inactive or deleted. In every other case the cache is left empty and
                // FetchTraitData reloads it from the new JSON.
                if (newTraitData.Count == oldData.Count &&
                    oldData.All(t => newTraitData.ContainsKey(t.Key.Id) && t.Value.IsActive && !t.Value.Entity.Deleted))
                {
                    // If the newly parsed trait data is the same object idSet as the old data,
                    // keep the old object. This hopefully wboth cut down on unnecessary object allocation
                    // and preserve object references when it can.
                    newTraitData.CachedTraitData = oldData;
                }
            }

            this._lazyTraitData = newTraitData;
            this._recordData = null;
        }

        return hasChanges;
    }

    private RecordData ToRecordData(KeyValuePair<RecordTypeTrait, TraitDataBase> arg)
    {
        // The RecordData<> type is useful since it lets the caller get access to the 
        // proper readOnlyMetaData type without requiring any casting. 
        var genericRecordData = typeof(RecordData<>).MakeGenericType(arg.Value.GetType());
        return (RecordData)Activator.CreateInstance(
            genericRecordData,
            this,
            arg.Value.Trait,
            arg.Key,
            arg.Value,
            // RecordTypeTrait.Storage is null in once instance. Adding the RecordType's storage just for
            // a default if the RecordTypeTrait storage is missing.
            arg.Key.Storage ?? this.RecordType.Storage)!;
    }

    internal async Task<Record> RemoveOrphanedOrDeletedTraitData()
    {
        var localCopy = this.CachedTraitData ?? await this.FetchTraitData();

        // Building from the loaded values keeps only entries FetchTraitData could load. Deleted
        // entries and ones with no matching RecordTypeTrait are dropped from the JSON.
        var newLazyData = new LazyTraitData(localCopy.Serialize(), localCopy.ToSerializableDictionary());
        return this with
        {
            _lazyTraitData = newLazyData,
        };
    }

    public Record WithTraitDataDeleted(RecordTypeTrait toDelete)
    {
        // If the RecordTypeTrait has no entry, the same instance is returned unchanged, not a
        // copy.
        if (!this.TraitData.ContainsKey(toDelete.Id))
        {
            this.Storage?.Logger.Debug("Record already does not have a RecordTypeTrait " + toDelete.Id);
            return this;
        }

        var data = this.TraitData[toDelete.Id];
        // TraitData holds domain objects once the trait data is loaded, and raw entities before
        // that. Each form needs its own path to mark the entry deleted.
        if (data is TraitDataBase typed)
        {
            // The cached object is copied before its Entity is swapped, so the instance other code
            // holds still sees the old entity.
            var copy = typed with { };
            var entity = typed.Entity with
            {
                Deleted = true,
                ValuesArrayJson = null,
                DisplayText = null,
                Updated = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            };
            copy.Entity = entity;

            return this.With(toDelete, copy);
        }

        if (data is Galsanex.Storage.Model.Entity.TraitDataEntity)
        {
            // Only the matching key is marked deleted and has its values cleared. All other
            // entities are reused as they are.
            var newData = this._lazyTraitData.TraitData.ToDictionary(kv => kv.Key, kv =>
            {
                if (kv.Key == toDelete.Id)
                {
                    var entity = kv.Value with
                    {
                        Deleted = true,
                        ValuesArrayJson = null,
                    };
                    return entity;
                }

                return kv.Value;
            });

            var newLazyData = new LazyTraitData(newData.Serialize(), newData);
            return this with
            {
                CachedTraitData = null,
                _recordData = null,
                _lazyTraitData = newLazyData,
            };
        }

        throw new InvalidOperationException("Unable to remove trait data from record");
    }

    /// <summary>
    /// Replaces the record type with the specified record type, and migrates any matching
    /// trait data
    /// </summary>
    /// <param name="newRecordType">New RecordType to replace the record's RecordType with.</param>
    /// <param name="storage">Storage used to lookup RecordTypeTrait info for the new record type.</param>
    /// <param name="onConvertTraitData">Callback invoked when a RecordTypeTrait doesn't exist in the new RecordType.
    /// If null, the record type can't be replaced by a record that has trait data which is not present on the
    /// new RecordType.</param>
    /// <returns>A new instance of <see cref="Record"/> with the replaced <see cref="RecordType"/></returns>
    public async Task<Record> ChangeRecordType(RecordType newRecordType,
        IDataStorage storage,
        Func<TraitDataBase, RecordTypeTrait, Record, Task<(bool didConvert, TraitDataBase? data, RecordTypeTrait? recordTypeTrait)>>? onConvertTraitData = null)
    {
        var newTraits = (await storage.GetRecordTypeTraits(newRecordType)).ToList();

        var reassignedTraitData = new Dictionary<string, Galsanex.Storage.Model.Entity.TraitDataEntity>();

        foreach (var traitData in this.TraitDataEntities)
        {
            var traitDataEntity = traitData.Value;

            // Trait data could be present if the RecordTypeTrait IDs stayed the same between record
            // types, or if there is a reserved trait data ID that is present in both record types.
            var matchingRecordTypeTrait = newTraits.FirstOrDefault(rt =>
                rt.TraitId == traitData.Value.TraitId ||
                rt.ReservedName == traitData.Value.TraitId);

            if (matchingRecordTypeTrait is null)
            {
                var existingTrait = await (this.Storage ?? storage).LookupAsync<Trait>(traitData.Value.TraitId);
                if (existingTrait is not null)
                {
                    // The trait data is currently keyed off the RecordTypeTrait Id (not a reserved name), so it won't
                    // have an easily matched reserved name that corresponds to a trait data object.
                    matchingRecordTypeTrait = newTraits.FirstOrDefault(rt => rt.Trait.ReservedName == traitData.Value.TraitId) ??
                        newTraits.FirstOrDefault(rt => rt.Trait.Name == existingTrait.Name &&
                            rt.Trait.DataType == existingTrait.DataType &&
                            rt.Trait.ValueType == existingTrait.ValueType);
                }
            }

            // The callback is called for every entry, including ones already matched. The
            // RecordTypeTrait it gets may be null when nothing matched.
            if (onConvertTraitData is not null)
            {
                var dataId = traitDataEntity.Id;
                var localTraitData = this.CachedTraitData?.Values.FirstOrDefault(t => t.Id == dataId);
                if (localTraitData is null)
                {
                    // Lookup in the new storage target instead
                    localTraitData = (TraitDataBase)await traitDataEntity.ToDomainObject(this.Storage ?? storage as ICachedDataStorage ?? throw new ArgumentNullException());
                }

                var conversion = await onConvertTraitData(localTraitData, matchingRecordTypeTrait!, this);
                // didConvert with null data drops the entry. didConvert false keeps the entry and
                // lets the normal match decide.
                if (conversion.didConvert)
                {
                    if (conversion.data is not null)
                    {
                        traitDataEntity = conversion.data.Entity;

                        // Use the override when converting the trait data
                        matchingRecordTypeTrait = conversion.recordTypeTrait ?? matchingRecordTypeTrait;
                    }
                    else
                    {
                        storage.Logger.Warn("Removing trait data as part of record type migration");
                        continue;
                    }
                }
            }

            if (matchingRecordTypeTrait is not null)
            {
                var entity = traitDataEntity;
                // Entries are re-keyed by the target RecordTypeTrait id. Their TraitId is
                // rewritten when it came from a reserved-name or name match.
                if (entity.TraitId != matchingRecordTypeTrait.TraitId)
                {
                    entity = entity with
                    {
                        TraitId = matchingRecordTypeTrait.TraitId,
                    };
                }

                reassignedTraitData[matchingRecordTypeTrait.Id] = entity;
                // Each target RecordTypeTrait can receive at most one value. A second source entry
                // for the same target must match another trait or be converted.
                newTraits.Remove(matchingRecordTypeTrait);
                continue;
            }

            // One unmatched, unconverted entry aborts the whole change. No partial result is
            // returned.
            throw new NotSupportedException("Cannot change record types if matching traits aren't present on target record type and a conversion is not specified");
        }

        var result = this with
        {
            RecordType = newRecordType,
            _recordData = null,
            _lazyTraitData = new LazyTraitData(rawMetaData: reassignedTraitData.Serialize(), deserializedTraitData: reassignedTraitData),
        };

        return result;
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("DisplayCreated = ");
        builder.Append(this.DisplayCreated);

        builder.Append(", DisplayDate = ");
        builder.Append(this.DisplayDate);

        builder.Append(", DisplayUpdated = ");
        builder.Append(this.DisplayUpdated);

        builder.Append(", CachedTraitData = ");
        builder.Append(this.CachedTraitData);

        builder.Append(", Archived = ");
        builder.Append(this.Archived.ToString());

        builder.Append(", BoundingBox = ");
        builder.Append(this.BoundingBox);

        builder.Append(", Date = ");
        builder.Append(this.Date.ToString());

        builder.Append(", RecordType = ");
        builder.Append(this.RecordType);

        builder.Append(", RecordTypeId = ");
        builder.Append(this.RecordTypeId);

        builder.Append(", MetaData = ");
        builder.Append(this.MetaData);

        builder.Append(", Name = ");
        builder.Append(this.Name);

        builder.Append(", Color = ");
        builder.Append(this.Color);

        builder.Append(", Icon = ");
        builder.Append(this.Icon.ToString());

        builder.Append(", Style = ");
        builder.Append(this.Style);

        builder.Append(", SubsectionParentId = ");
        builder.Append(this.SubsectionParentId);

        builder.Append(", TraitData = ");
        builder.Append(this.TraitData);

        return true;
    }

    private sealed class LazyTraitData : IReadOnlyDictionary<string, TraitDataEntity>
    {
        private IReadOnlyDictionary<string, TraitDataEntity>? _traitData;

        /// <summary>
        /// deserializedTraitData is expected to match rawMetaData. Nothing checks this, and reads
        /// use the dictionary while saving uses the raw string.
        /// </summary>
        public LazyTraitData(
            string rawMetaData,
            IReadOnlyDictionary<string, TraitDataEntity>? deserializedTraitData = null)
        {
            this._traitData = deserializedTraitData;
            this.RawMetaData = rawMetaData;
        }

        /// <summary>
        /// This is settable so OnUpdate can reuse old values and Dispose can drop them without
        /// rebuilding the raw data.
        /// </summary>
        public IReadOnlyDictionary<RecordTypeTrait, TraitDataBase>? CachedTraitData { get; set; }

        /// <summary>
        /// Raw string data for TraitData. 
        /// </summary>
        public string RawMetaData { get; }

        /// <summary>
        /// A dictionary for the traits stored on the record.
        /// </summary>
        /// <remarks>
        /// Deserialized from <see cref="RawMetaData"/> on first access.
        /// </remarks>
        public IReadOnlyDictionary<string, TraitDataEntity> TraitData => this._traitData ??= this.DeserializeMetaData(this.RawMetaData);

        #region IReadOnlyDictionary

        /// <inheritdoc />
        public int Count => this.TraitData.Count;

        /// <inheritdoc />
        public bool ContainsKey(string key)
        {
            return this.TraitData.ContainsKey(key);
        }

        /// <inheritdoc />
        public bool TryGetValue(string key, [MaybeNullWhen(false)] out TraitDataEntity value)
        {
            return this.TraitData.TryGetValue(key, out value);
        }

        /// <inheritdoc />
        public TraitDataEntity this[string key] => this.TraitData[key];

        /// <inheritdoc />
        public IEnumerable<string> Keys => this.TraitData.Keys;

        /// <inheritdoc />
        public IEnumerable<TraitDataEntity> Values => this.TraitData.Values;

        /// <inheritdoc />
        public IEnumerator<KeyValuePair<string, TraitDataEntity>> GetEnumerator()
        {
            return this.TraitData.GetEnumerator();
        }

        /// <inheritdoc />
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return this.Equals((LazyTraitData)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Equality and hash use only the raw JSON. Two instances with the same JSON but
            // different loaded values compare equal.
            return this.RawMetaData.GetHashCode();
        }

        private bool Equals(LazyTraitData other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return this.RawMetaData == other.RawMetaData;
        }

        private IReadOnlyDictionary<string, TraitDataEntity> DeserializeMetaData(string rawMetaData) => this._traitData ??=
            JsonConvert.DeserializeObject<Dictionary<string, TraitDataEntity>>(rawMetaData, JsonSerializeHelper.SerializerSettings)!;
    }
}
