/*
 * Provides an editable counterpart to an immutable Record. It copies the record's fields into
 * settable properties and its trait data into a MutableRecordData, and ToImmutableObject turns the
 * edits back into a Record. Instances are built from scratch through the public constructors, or
 * from an existing Record through Create, which lets FetchTraitData finish before CachedTraitData
 * is copied. Original is the snapshot that ToImmutableObject compares against, and
 * _lastImmutableState caches its latest output when Original is active. The record date is kept in
 * step with any trait whose date metadata marks it as the record date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Storage.Model.Mutable;

public record MutableRecord : MutableGalsanexData<Record>, IRecord
{
    /// <summary>
    /// The last Record returned while Original is active, so repeated calls with no further edits
    /// return the same instance rather than an equal copy.
    /// </summary>
    private Record? _lastImmutableState;

    /// <summary>
    /// CachedTraitData is converted with ToMutableData, so Data keeps the original dictionary as
    /// its snapshot and HasChanges can later tell whether anything was edited.
    /// </summary>
    private MutableRecord(Record original) : base(original)
    {
        Date = original.Date;
        Archived = original.Archived;
        RecordType = original.RecordType;
        MetaData = original.MetaData;
        Name = original.Name;
        Style = original.Style;
        SubsectionParentId = original.SubsectionParentId;
        Data = original.CachedTraitData.ToMutableData();
    }
    /// <summary>
    /// Name and RecordType are left null, so they must be set before use; the date is the current
    /// time, not one taken from trait data.
    /// </summary>
    public MutableRecord() : this(null!, null!, new Dictionary<RecordTypeTrait, IMutableTraitData>(), DateTimeOffset.Now)
    {
    }

    /// <summary>
    /// ToMutableData yields a MutableRecordData, which is itself a Dictionary, so this chains to
    /// the next constructor, where the switch reuses that instance together with its snapshot.
    /// </summary>
    public MutableRecord(string name, RecordType recordType, IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> traitData, DateTimeOffset date) : this(name, recordType, traitData.ToMutableData(), date)
    {
    }
    public MutableRecord(string name, RecordType recordType, Dictionary<RecordTypeTrait, IMutableTraitData>? traitData = null, DateTimeOffset? date = null)
    {
        Name = name;
        RecordType = recordType;
        // An existing MutableRecordData is reused as is; any other dictionary, or null, is wrapped
        // in a new one without a snapshot, so its HasChanges is always true.
        Data = traitData switch
        {
            MutableRecordData d => d,
            _ => new MutableRecordData(traitData ?? new Dictionary<RecordTypeTrait, IMutableTraitData>())
        };
        // An explicit date wins; otherwise GetDefaultDate takes the first record-date trait value
        // or the current time, and either result goes through ToMillisecondPrecision.
        Date = (date ?? GetDefaultDate(traitData ?? new Dictionary<RecordTypeTrait, IMutableTraitData>())).ToMillisecondPrecision();
    }

    public MutableRecordData Data { get; set; }

    public IMutableTraitData this[RecordTypeTrait recordTypeTrait]
    {
        get => Data[recordTypeTrait];
        set => Data[recordTypeTrait] = value;
    }

    /// <summary>
    /// A short summary: an Id of 7, Name "Well" and two traits give "7:Well + 2 TraitData".
    /// </summary>
    public override string ToString() => $"{Id}:{Name} + {Data.Count} TraitData";

    /// <summary>
    /// Whether or not the record is archived
    /// </summary>
    public bool? Archived { get; set; }

    /// <inheritdoc cref="IRecord.BoundingBox"/>
    public BoundingBox? BoundingBox => GetBoundingBox();

    /// <inheritdoc cref="IRecord.Date"/>
    public DateTimeOffset Date { get; set; }

    /// <inheritdoc cref="IRecord.RecordType"/>
    public RecordType RecordType { get; set; }

    /// <inheritdoc cref="IRecord.RecordTypeId"/>
    public string RecordTypeId => RecordType.Id;

    /// <inheritdoc cref="IRecord.MetaData"/>
    public RecordMetaData MetaData { get; set; }

    /// <inheritdoc cref="IRecord.Name"/>
    public string Name { get; set; }

    /// <inheritdoc cref="IStyle.Color"/>
    public string Color => Style?.Color ?? RecordType.Color;

    /// <inheritdoc cref="IStyle.Icon"/>
    public int Icon => Style?.Icon ?? RecordType.Icon;

    /// <inheritdoc cref="IStyle.Style"/>
    public StyleMetaData? Style { get; set; }

    /// <inheritdoc cref="IRecord.SubsectionParentId"/>
    public string? SubsectionParentId { get; set; }

    private BoundingBox? GetBoundingBox()
    {
        // Recomputed on every read: null unless at least one trait is geospatial, and also null
        // when ComputeExtent finds no longitude.
        if (Data.Count == 0 || !Data.Any(t => t.Key.Trait.DataType == DataType.GeoSpatial)) return null;
        var (minLat, minLon, maxLat, maxLon) = this.ComputeExtent();
        if (!minLon.HasValue) return null;
        // The arguments go longitude first: min lon, min lat, max lon, max lat.
        return new BoundingBox(minLon.Value, minLat!.Value, maxLon!.Value, maxLat!.Value);
    }

    /// <inheritdoc cref="IRecord.FetchTraitData"/>
    public Task<IReadOnlyDictionary<RecordTypeTrait, TraitDataBase>> FetchTraitData() => Task.FromResult(Data.ToImmutableData());

    /// <inheritdoc cref="IRecord.TraitData"/>
    public IReadOnlyDictionary<string, ITraitData> TraitData => Data.ToDictionary(k => k.Key.Id, k => (ITraitData)k.Value);

    public static async Task<MutableRecord> Create(Record original)
    {
        // When the record has storage, FetchTraitData is awaited so that its effects complete
        // before the private constructor copies CachedTraitData; the returned dictionary itself is
        // discarded.
        if (original.Storage is not null)
        {
            _ = await original.FetchTraitData();
        }
        return new MutableRecord(original);
    }

    public override Record ToImmutableObject()
    {
        if (Original is not null)
        {
            // A changed record type throws when the original is active, and is only logged (when
            // storage exists) when it is inactive.
            if (RecordType != Original.RecordType)
            {
                if (Original.IsActive)
                {
                    throw new InvalidOperationException("A record's record type cannot be changed once it's been saved");
                }
                else
                {
                    Original.Storage?.Logger.Warn($"Changing record type on {Id} from {Original.RecordType} to {RecordType}");
                }
            }

            //only create a new record if something has changed.
            var newRecord = Original with
            {
                BoundingBox = BoundingBox,
                Date = Date,
                MetaData = MetaData,
                Name = Name,
                Style = Style,
                SubsectionParentId = SubsectionParentId,
                CachedTraitData = Data.HasChanges ? (Data.Count > 0 ? Data.ToImmutableData() : new Dictionary<RecordTypeTrait, TraitDataBase>()) : (Original.CachedTraitData ?? Data.ToImmutableData()),
                Archived = Archived,
                ReservedName = ReservedName
            };
            // The mutable Id is put on the copy before the comparisons below, so Original is
            // returned only when the copy matches it.
            newRecord.SetId(Id);
            if (newRecord == Original!)
            {
                return Original!;
            }
            // When CompareIfChanged returns false, Original is also returned unchanged.
            if (CompareIfChanged(Original, newRecord) is false)
            {
                return Original;
            }
            // An inactive original is replaced outright, so later calls compare against the latest
            // output; an active one stays fixed, and _lastImmutableState is checked instead.
            if (!Original.IsActive)
            {
                Original = newRecord;
            }
            else
            {
                if (_lastImmutableState == newRecord)
                {
                    return _lastImmutableState;
                }
                
            }

            _lastImmutableState = newRecord;
            return newRecord;
        }

        // With no Original, a fresh Record is built from the current fields. It becomes Original,
        // so the next call takes the comparison path above.
        var result = new Record(Name, RecordType, Data.ToImmutableData(), Date, Id)
        {
            BoundingBox = BoundingBox,
            MetaData = MetaData,
            Style = Style,
            SubsectionParentId = SubsectionParentId,
            Archived = Archived,
            ReservedName = ReservedName
        };
        Original = result;
        // The date held by the new Record is copied back, so this object and Original agree.
        Date = result.Date;
        return result;
    }

    /// <summary>
    /// Unlike Dictionary.Add, an existing entry for the trait is replaced rather than rejected.
    /// </summary>
    public void Add(RecordTypeTrait trait, IMutableTraitData value)
    {
        if (value.Trait != trait.Trait)
        {
            throw new InvalidOperationException("TraitData Trait must match RecordTypeTrait Trait");
        }

        // Record-date detection prefers the RecordTypeTrait's own date metadata and falls back to
        // the Trait's; GetDefaultDate checks only the Trait's.
        if (value is MutableDateTimeTraitData dv && (trait.MetaData?.DateMetaData ?? trait.Trait?.MetaData?.DateMetaData)?.IsRecordDate == true)
        {
            Date = dv.Value;
        }
        Data[trait] = value;
    }

    /// <summary>
    /// Returns the value of the first DateTime trait whose metadata marks it as the record date and
    /// that holds a MutableDateTimeTraitData. With no such trait, including when the dictionary is
    /// empty, it returns the current time.
    /// </summary>
    private static DateTimeOffset GetDefaultDate(Dictionary<RecordTypeTrait, IMutableTraitData> traitData)
    {
        foreach (var v in traitData.Values)
        {
            if (v.Trait.DataType == DataType.DateTime && v.Trait.MetaData?.DateMetaData?.IsRecordDate == true)
            {
                if (v is MutableDateTimeTraitData dv)
                {
                    return dv.Value;
                }
            }
        }
        return DateTimeOffset.Now;
    }

    /// <inheritdoc />
    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Base members are written first, and a separator is added only when the base printed
        // something. Computed members such as BoundingBox and TraitData are evaluated here, so
        // printing runs ComputeExtent and builds a new dictionary.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append(nameof(Data));
        builder.Append(" = ");
        builder.Append(Data);
        builder.Append(", ");
        builder.Append(nameof(Archived));
        builder.Append(" = ");
        builder.Append(Archived.ToString());
        builder.Append(", ");
        builder.Append(nameof(BoundingBox));
        builder.Append(" = ");
        builder.Append(BoundingBox);
        builder.Append(", ");
        builder.Append(nameof(Date));
        builder.Append(" = ");
        builder.Append(Date.ToString());
        builder.Append(", ");
        builder.Append(nameof(RecordType));
        builder.Append(" = ");
        builder.Append(RecordType);
        builder.Append(", ");
        builder.Append(nameof(RecordTypeId));
        builder.Append(" = ");
        builder.Append(RecordTypeId);
        builder.Append(", ");
        builder.Append(nameof(MetaData));
        builder.Append(" = ");
        builder.Append(MetaData);
        builder.Append(", ");
        builder.Append(nameof(Name));
        builder.Append(" = ");
        builder.Append(Name);
        builder.Append(", ");
        builder.Append(nameof(Color));
        builder.Append(" = ");
        builder.Append(Color);
        builder.Append(", ");
        builder.Append(nameof(Icon));
        builder.Append(" = ");
        builder.Append(Icon.ToString());
        builder.Append(", ");
        builder.Append(nameof(Style));
        builder.Append(" = ");
        builder.Append(Style);
        builder.Append(", ");
        builder.Append(nameof(SubsectionParentId));
        builder.Append(" = ");
        builder.Append(SubsectionParentId);
        builder.Append(", ");
        builder.Append(nameof(TraitData));
        builder.Append(" = ");
        builder.Append(TraitData);
        // Returning true tells the caller that members were written.
        return true;
    }
}
