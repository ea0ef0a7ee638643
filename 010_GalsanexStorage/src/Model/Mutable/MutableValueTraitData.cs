namespace Galsanex.Storage.Model.Mutable;

using Entity;
using TraitData;

/// <summary>
/// Editable copy of whole number values.
/// </summary>
public record MutableNumberTraitData : MutableTraitData<NumberTraitData, long>
{
    public MutableNumberTraitData(NumberTraitData original) : base(original)
    {
    }

    public MutableNumberTraitData(Trait trait, string displayText = null, params long[] value) : base(trait, displayText, value)
    {
    }

    protected override NumberTraitData CreateNewImmutableObject() => new(Trait, Id, DisplayText, Values);
}

/// <summary>
/// Editable copy of decimal values.
/// </summary>
public record MutableDecimalTraitData : MutableTraitData<DecimalTraitData, double>
{
    public MutableDecimalTraitData(DecimalTraitData original) : base(original)
    {
    }

    public MutableDecimalTraitData(Trait trait, string displayText = null, params double[] value) : base(trait, displayText, value)
    {
    }

    protected override DecimalTraitData CreateNewImmutableObject() => new(Trait, Id, DisplayText, Values);
}

/// <summary>
/// Editable copy of date/time values.
/// </summary>
public record MutableDateTimeTraitData : MutableTraitData<DateTimeTraitData, DateTimeOffset>
{
    public MutableDateTimeTraitData(DateTimeTraitData original) : base(original)
    {
    }

    public MutableDateTimeTraitData(Trait trait, string displayText = null, params DateTimeOffset[] value) : base(trait, displayText, value)
    {
    }

    /// <summary>
    /// The trait's date value type (date only, date and time, ...).
    /// </summary>
    public TraitValueTypes.DateTimeValueTypes? DateType => (TraitValueTypes.DateTimeValueTypes?)Trait.ValueType;

    protected internal override string ConvertToEntityValue(DateTimeOffset[] values) => MetaData.MetaDataBase.Serialize(values.Select(d =>
        DateType == TraitValueTypes.DateTimeValueTypes.Date ? ((DateTimeOffset)d.Date).ToUnixTimeMilliseconds() : d.ToUnixTimeMilliseconds()).ToArray())!;

    protected override DateTimeTraitData CreateNewImmutableObject() => new(Trait, Id, DisplayText, Values);
}

/// <summary>
/// Editable copy of geometries.
/// </summary>
public record MutableGeospatialTraitData : MutableTraitData<GeoSpatialTraitData, GeospatialValue>
{
    public MutableGeospatialTraitData(GeoSpatialTraitData original) : base(original)
    {
    }

    public MutableGeospatialTraitData(Trait trait, string displayText = null, params GeospatialValue[] value) : base(trait, displayText, value)
    {
    }

    /// <summary>
    /// The geometry kind, from the trait's value type; null when the trait has none.
    /// </summary>
    public TraitValueTypes.GeoSpatialValueTypes? GeospatialType => Trait.ValueType == null ? null : (TraitValueTypes.GeoSpatialValueTypes)Trait.ValueType;

    protected override GeoSpatialTraitData CreateNewImmutableObject() => new(Trait, DisplayText, Id, Values);
}

/// <summary>
/// Editable copy of links: the values are the ids of the target records.
/// </summary>
public record MutableLinkTraitData : MutableTraitData<LinkTraitData, string>
{
    private Record? _firstTargetRecord;

    public MutableLinkTraitData(LinkTraitData original) : base(original)
    {
        _firstTargetRecord = original.TargetRecord;
    }

    /// <summary>
    /// The first target record. Setting it makes it the only link, with its name as the display text.
    /// </summary>
    public Record? TargetRecord
    {
        get => _firstTargetRecord;
        set
        {
            _firstTargetRecord = value;
            Values = value is null ? Array.Empty<string>() : new[] { value.Id };
            DisplayText = value?.Name;
        }
    }

    /// <summary>
    /// The id of the first target record.
    /// </summary>
    public string? TargetRecordId => Values?.FirstOrDefault();

    /// <summary>
    /// The link kind, from the trait's value type; null when the trait has none.
    /// </summary>
    public TraitValueTypes.LinkValueTypes? LinkType => Trait.ValueType == null ? null : (TraitValueTypes.LinkValueTypes)Trait.ValueType;

    /// <summary>
    /// A copy made from an original keeps the original's cached record, so a relinked target is
    /// carried over when it is the only linked id.
    /// </summary>
    public override LinkTraitData ToImmutableObject()
    {
        var data = base.ToImmutableObject();
        return _firstTargetRecord is not null && Values.Length == 1 && data.TargetRecordId == _firstTargetRecord.Id && !ReferenceEquals(data.TargetRecord, _firstTargetRecord)
            ? data with { TargetRecord = _firstTargetRecord }
            : data;
    }

    public MutableLinkTraitData(Trait trait, string? displayText = null, params Record[] targetRecords)
        : base(trait, displayText ?? targetRecords.FirstOrDefault()?.Name, targetRecords.Select(r => r.Id).ToArray())
    {
        _firstTargetRecord = targetRecords.FirstOrDefault();
    }

    protected override LinkTraitData CreateNewImmutableObject() =>
        new(TraitDataEntity.Create(Trait.Id, UpdatedAt, Version, DataType, Values, DisplayText, Id, Deleted), Trait, Trait.Storage, _firstTargetRecord);
}

/// <summary>
/// Editable copy of values of a data type without a typed wrapper.
/// </summary>
public record MutableGenericTraitData : MutableTraitData<GenericTraitData, object>
{
    public MutableGenericTraitData(GenericTraitData original) : base(original)
    {
    }

    public MutableGenericTraitData(Trait trait, string displayText = null, params object[] value) : base(trait, displayText, value)
    {
    }

    protected override GenericTraitData CreateNewImmutableObject() =>
        new(TraitDataEntity.Create(Trait.Id, UpdatedAt, Version, DataType, Values, DisplayText, Id, Deleted), Trait, Trait.Storage);
}
