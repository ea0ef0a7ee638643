using System.Text;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;

namespace Galsanex.Storage.Model;

/// <summary>
///     A field that record types use: its name and the <see cref="DataType"/> its values are stored as.
///     Record types place traits through <see cref="RecordTypeTrait"/>.
/// </summary>
public record Trait : GalsanexData
{
    /// <inheritdoc />
    private string _name;
    private DataType _dataType;
    private string? _description;
    private TraitMetaData? _metaData;
    private string? _relatedRecordTypeId;
    private int? _valueType;

    protected override Type EqualityContract => typeof(Trait);

    internal Trait(TraitEntity entity, ICachedDataStorage storage) : base(entity, storage)
    {
    }

    public Trait(string name, DataType dataType, int? valueType = null, IProjectUser? ownedBy = null, string? id = null)
        : base(GalsanexDataType.Trait, ownedBy, id)
    {
        Name = name;
        DataType = dataType;
        ValueType = valueType;
    }

    public string Name
    {
        get => _name;
        init => _name = value;
    }

    public DataType DataType
    {
        get => _dataType;
        init => _dataType = value;
    }

    public string? Description
    {
        get => _description;
        init => _description = value;
    }

    public TraitMetaData? MetaData
    {
        get => _metaData;
        init => _metaData = value;
    }

    /// <summary>
    /// The record type the trait relates to, when this instance holds it (a copy leaves it out).
    /// </summary>
    public RecordType? RelatedRecordType { get; init; }

    public string? RelatedRecordTypeId
    {
        get => _relatedRecordTypeId;
        init => _relatedRecordTypeId = value;
    }

    /// <summary>
    ///     The subtype of the data type (see the value types in Model/TraitValueTypes).
    /// </summary>
    public int? ValueType
    {
        get => _valueType;
        init => _valueType = value;
    }

    internal override bool AllExistingRelatedObjectsAreActive => true;

    internal override bool OnUpdate(GalsanexEntity entity, ICachedDataStorage storage)
    {
        var traitEntity = (TraitEntity)entity;
        var metaData = traitEntity.DeserializeMetaData();
        if (Name == traitEntity.Name && DataType == traitEntity.Type && ValueType == traitEntity.ValueType &&
            Description == traitEntity.Description && RelatedRecordTypeId == traitEntity.RelatedRecordTypeId && MetaData == metaData)
        {
            return false;
        }

        _name = traitEntity.Name;
        _dataType = traitEntity.Type;
        _valueType = traitEntity.ValueType;
        _description = traitEntity.Description;
        _relatedRecordTypeId = traitEntity.RelatedRecordTypeId;
        _metaData = metaData;
        return true;
    }

    public MutableTrait ToEditableObject() => new MutableTrait(this);

    public override string ToString() => $"{EntityType} {Id}:{Name}";

    public override int GetHashCode() => base.GetHashCode();
}
