/*
 * Template-level data held in the cached storage: a kind, optional metadata, and the trait, record
 * type and index it refers to. Values are set once through the constructor or the init accessors.
 * Later, OnUpdate replaces them as a whole from a TemplateDataEntity, writing the backing fields
 * directly because the properties have no setters.
 */
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Template;

namespace Galsanex.Storage.Model;

/// <summary>
///     Data that belongs to the project template rather than to records: select list values, the project
///     hierarchy, sequence numbers.
/// </summary>
public record TemplateData : GalsanexData
{
    private TemplateDataType _dataType;
    private MetaDataBase? _metaData;
    private string? _traitId;
    private string? _recordTypeId;
    private long? _index;

    protected override Type EqualityContract => typeof(TemplateData);

    internal TemplateData(TemplateDataEntity entity, ICachedDataStorage storage) : base(entity, storage)
    {
    }

    public TemplateData(TemplateDataType dataType, MetaDataBase? metaData = null, string? traitId = null, string? recordTypeId = null, long? index = null, IProjectUser? ownedBy = null, string? id = null)
        : base(GalsanexDataType.TemplateData, ownedBy, id)
    {
        DataType = dataType;
        _metaData = metaData;
        TraitId = traitId;
        RecordTypeId = recordTypeId;
        Index = index;
    }

    /// <summary>
    /// Each hierarchy level is a ProjectHierarchy entry that points at the record type and keeps
    /// the level number in Index. For example, level 2 gives Index 2.
    /// </summary>
    public static TemplateData CreateProjectHierarchyLevel(RecordType recordType, int level) => new(TemplateDataType.ProjectHierarchy, recordTypeId: recordType.Id, index: level);

    public TemplateDataType DataType
    {
        get => _dataType;
        init => _dataType = value;
    }

    [Newtonsoft.Json.JsonConverter(typeof(SelectListData.MetaDataConverter))]
    public MetaDataBase? MetaData
    {
        get => _metaData;
        init => _metaData = value;
    }

    public string? TraitId
    {
        get => _traitId;
        init => _traitId = value;
    }

    public string? RecordTypeId
    {
        get => _recordTypeId;
        init => _recordTypeId = value;
    }

    public long? Index
    {
        get => _index;
        init => _index = value;
    }

    internal override bool AllExistingRelatedObjectsAreActive => true;

    internal override bool OnUpdate(GalsanexEntity entity, ICachedDataStorage storage)
    {
        var e = (TemplateDataEntity)entity;
        // Select list values keep their item in the metadata, which the base metadata type would drop.
        MetaDataBase? metaData = e.DataType == TemplateDataType.SelectableValue && e.MetaDataString is not null
            ? MetaDataBase.Deserialize<SelectListData.ItemMetaData>(e.MetaDataString)
            : e.DeserializeMetaData();
        // When all five values match, false is returned and nothing changes. MetaData is compared
        // with record equality, so metadata read again from equal JSON can still count as
        // unchanged.
        if (DataType == e.DataType && TraitId == e.TraitId && RecordTypeId == e.RecordTypeId && Index == e.Index && Equals(MetaData, metaData))
        {
            return false;
        }

        // The fields are assigned here because the init-only properties cannot be set after
        // construction.
        _dataType = e.DataType;
        _traitId = e.TraitId;
        _recordTypeId = e.RecordTypeId;
        _index = e.Index;
        _metaData = metaData;
        return true;
    }

    /// <summary>
    ///     The select list value this template data holds.
    /// </summary>
    public SelectListData ToSelectListData() => new SelectListData(this);

    /// <summary>
    /// Uses only the base hash, so the fields that OnUpdate rewrites do not change the hash.
    /// </summary>
    public override int GetHashCode() => base.GetHashCode();
}
