using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;

namespace Galsanex.Storage.Model;

/// <summary>
/// A record type is a "template" that defines how a <see cref="Record"/> should be structured.
/// You should not create one of these directly, but instead use the storage methods to create
/// one and store it in the database. Then, to update it, you will need to get a mutable object
/// using <see cref="ToEditableObject"/>, make changes to that object, and then commit those changes
/// using the storage methods.
/// </summary>
public record RecordType : GalsanexData, IRecordType
{
    /// <summary>
    /// Each parent is held both as an ID and as a cached object. The getters prefer the object's
    /// Id, and the setters keep the pair consistent.
    /// </summary>
    private string? _description;
    private string? _groupParentId;
    private RecordTypeMetaData? _metaData;
    private string _name;
    private StyleMetaData _style;
    private string? _subsectionParentId;
    private RecordType? _groupParent;
    private RecordType? _subsectionParent;

    /// <inheritdoc />
    protected override Type EqualityContract => typeof(RecordType);

    /// <summary>
    /// Only name and style come from the entity here. Description, metadata and parents stay null
    /// until OnUpdate or an initializer sets them.
    /// </summary>
    internal RecordType(RecordTypeEntity entity, ICachedDataStorage storage) : base(entity, storage)
    {
        this._name = entity.Name;
        this._style = entity.Style;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="name">The name of the record type.</param>
    /// <param name="style">The style metadata for this record type.</param>
    /// <param name="ownedBy">The user who owns this record type (optional).</param>
    /// <param name="groupParent">The group parent of this record type (optional).</param>
    /// <param name="subsectionParent">The subsection record type (optional).</param>
    /// <param name="id">A specific ID for this record type (optional).</param>
    [JsonConstructor]
    public RecordType(string name, StyleMetaData style, IProjectUser? ownedBy = null,
        RecordType? groupParent = null, RecordType? subsectionParent = null, string? id = null)
        : base(GalsanexDataType.RecordType, ownedBy, id)
    {
        this._name = name;
        this._style = style;
        this._groupParent = groupParent;
        this._subsectionParent = subsectionParent;
        // The IDs are copied from the parent objects, so GroupParentId and SubsectionParentId
        // still report and serialize them while the objects themselves are JsonIgnore.
        _groupParentId = groupParent?.Id;
        _subsectionParentId = subsectionParent?.Id;
    }

    /// <summary>
    /// A constructor for records with a known ID.  This method does not support date construction, as it is
    /// assumed that these records are fetched from the database.
    /// </summary>
    public RecordType(string name, int icon, string color, string? id = null) :
        this(name, new StyleMetaData(icon, color), null, null, null, id)
    {
    }

    /// <inheritdoc />
    public override string ToString() => $"{EntityType} {Id}:{Name}";

    /// <inheritdoc />
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// The name of the record type.
    /// </summary>
    public string Name
    {
        get => _name;
        init => _name = value;
    }

    /// <summary>
    /// The description of the record type (optional).
    /// </summary>
    public string? Description
    {
        get => _description;
        init => _description = value;
    }

    /// <summary>
    /// The record ID of the group parent of this record type (optional).
    /// This is a grouping record type that groups several records of this type. An example
    /// is the "Project" record type may have a group parent of "Client".  This is also useful
    /// for having child tasks and lists.
    /// </summary>
    public string? GroupParentId
    {
        // A cached parent object wins over the stored ID.
        get => _groupParent?.Id ?? _groupParentId;
        init
        {
            // An unchanged ID keeps the cached parent, and a new one drops it so the getter and
            // FetchGroupParent follow the new ID. In an initializer the later assignment wins: {
            // GroupParent = p, GroupParentId = "x" } keeps p only when p.Id is "x".
            if (value != _groupParentId)
            {
                _groupParentId = value;
                _groupParent = null;
            }
        }
    }

    /// <summary>
    /// The group parent record type object (optional).
    /// You probably want to use <see cref="FetchGroupParent"/>, unless you know this record type
    /// was loaded.
    /// </summary>
    [JsonIgnore]
    public RecordType? GroupParent
    {
        // The getter is internal, so outside callers read GroupParentId or FetchGroupParent.
        internal get => _groupParent;
        init
        {
            _groupParent = value;
            // Setting the object also replaces the ID, and null clears both.
            _groupParentId = value?.Id;
        }
    }

    /// <summary>
    /// The subsection parent record type object (optional).
    /// You probably want to use <see cref="FetchSubsectionParent"/>, unless you know this record type
    /// was loaded.
    /// </summary>
    [JsonIgnore]
    public RecordType? SubSectionParent
    {
        internal get => _subsectionParent;
        init
        {
            _subsectionParent = value;
            // Setting the object also replaces the ID, and null clears both.
            _subsectionParentId = value?.Id;
        }
    }

    /// <summary>
    /// Optional metadata about this record type.
    /// </summary>
    public RecordTypeMetaData? MetaData
    {
        get => _metaData;
        init => _metaData = value;
    }

    /// <summary>
    /// The user-specified style for this record type.
    /// </summary>
    public StyleMetaData Style
    {
        get => _style;
        init => _style = value;
    }

    /// <summary>
    /// The user-specified color of this record type (a HEX value string).
    /// </summary>
    [JsonIgnore]
    public string Color => Style.Color;

    /// <summary>
    /// The user-specified icon for this record type (an index value).
    /// </summary>
    [JsonIgnore]
    public int Icon => Style.Icon;

    /// <summary>
    /// A convenience method indicating if this record type is a subsection.
    /// </summary>
    [JsonIgnore]
    public bool IsSubsection => SubsectionParentId is not null;

    /// <summary>
    /// The record ID of the subsection parent record type (optional).
    /// This is a special record type that defines a subgrouping of records.
    /// </summary>
    public string? SubsectionParentId
    {
        get => _subsectionParent?.Id ?? _subsectionParentId;
        init
        {
            // As with GroupParentId, only a different ID discards the cached subsection parent.
            if (this._subsectionParentId != value)
            {
                this._subsectionParentId = value;
                this._subsectionParent = null;
            }
        }
    }

    /// <summary>
    /// A convenience method indicating if this record type is a task.
    /// </summary>
    [JsonIgnore]
    public bool IsTask => this.MetaData?.IsTask ?? false;

    /// <summary>
    /// Fetches the group parent object, and caches it for future use.
    /// Subsequence calls will not reload the value.
    /// </summary>
    /// <returns>
    /// The group parent object (optional).
    /// </returns>
    public async Task<RecordType?> FetchGroupParent()
    {
        if (_groupParent is not null)
        {
            return _groupParent;
        }
        // With no ID there is nothing to look up, so storage is not queried.
        if (GroupParentId is null)
        {
            return null;
        }
        // A null lookup result is not cached, so the next call queries storage again.
        return _groupParent ??= await Storage.LookupAsync<RecordType>(GroupParentId);
    }

    /// <summary>
    /// Fetches the subsection object, and caches it for future use.
    /// Subsequence calls will not reload the value.
    /// </summary>
    /// <returns>
    /// The subsection record type object (optional).
    /// </returns>
    public async Task<RecordType?> FetchSubsectionParent()
    {
        if (_subsectionParent is not null)
        {
            return _subsectionParent;
        }
        if (SubsectionParentId is null)
        {
            return null;
        }
        // A null lookup result is not cached, so the next call queries storage again.
        return _subsectionParent ??= await Storage.LookupAsync<RecordType>(SubsectionParentId);
    }

    /// <summary>
    /// Fetches all the record type trait objects associated with this record type.
    /// </summary>
    /// <returns></returns>
    public async Task<IReadOnlyCollection<RecordTypeTrait>> FetchRecordTypeTraits()
    {
        // Nothing is cached here, so every call goes to storage.
        return await Storage.GetRecordTypeTraits(this);
    }

    /// <inheritdoc />
    internal override bool AllExistingRelatedObjectsAreActive =>
        (this._subsectionParent?.IsActive ?? true) &&
        (this._groupParent?.IsActive ?? true);

    /// <inheritdoc />
    internal override bool OnUpdate(GalsanexEntity entity, ICachedDataStorage storage)
    {
        // Throws InvalidCastException for any entity other than a RecordTypeEntity.
        var recordTypeEntity = (RecordTypeEntity)entity;
        // Deserialized before the comparison so that metadata changes count as an update.
        var metaData = recordTypeEntity.DeserializeMetaData();
        // Returns true only when a stored value differs. Parent objects are not compared, so an
        // unchanged ID with a different cached parent reports no update.
        if (this._name != recordTypeEntity.Name ||
            this._style != recordTypeEntity.Style ||
            this._groupParentId != recordTypeEntity.GroupParentId ||
            this._subsectionParentId != recordTypeEntity.SubsectionParentId ||
            this._metaData != metaData ||
            this._description != recordTypeEntity.Description)
        {
            this._name = recordTypeEntity.Name;
            this._style = recordTypeEntity.Style;
            this._groupParentId = recordTypeEntity.GroupParentId;
            // Parents are taken from the cache only. When a parent is absent, just the ID is kept
            // and FetchGroupParent loads the object on demand.
            this._groupParent = recordTypeEntity.GroupParentId is not null ? storage.TryGetFromCache<RecordType>(recordTypeEntity.GroupParentId) : null;
            this._subsectionParentId = recordTypeEntity.SubsectionParentId;
            // As with the group parent, only a cached subsection parent is attached here.
            this._subsectionParent = recordTypeEntity.SubsectionParentId is not null ? storage.TryGetFromCache<RecordType>(recordTypeEntity.SubsectionParentId) : null;
            this._metaData = metaData;
            this._description = recordTypeEntity.Description;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns a mutable copy of the record type, used to modify the data in one operation.
    /// </summary>
    /// <returns>
    /// A <see cref="MutableRecordType"/> object filled with the same values.
    /// </returns>
    public MutableRecordType ToEditableObject()
    {
        // The properties are init-only, so edits go through this mutable copy.
        return new MutableRecordType(this);
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Name = ");
        builder.Append(Name);
        builder.Append(", Description = ");
        builder.Append(Description);
        builder.Append(", GroupParentId = ");
        builder.Append(GroupParentId);
        builder.Append(", GroupParent = ");
        // RecordType.ToString prints only "EntityType Id:Name", so parents appear in that short
        // form instead of printing their own parent chains.
        builder.Append(GroupParent);
        builder.Append(", SubSectionParent = ");
        builder.Append(SubSectionParent);
        builder.Append(", MetaData = ");
        builder.Append(MetaData);
        builder.Append(", Style = ");
        builder.Append(Style);
        builder.Append(", Color = ");
        builder.Append(Color);
        builder.Append(", Icon = ");
        builder.Append(Icon);
        builder.Append(", IsSubsection = ");
        builder.Append(IsSubsection);
        builder.Append(", SubsectionParentId = ");
        builder.Append(SubsectionParentId);
        builder.Append(", IsTask = ");
        builder.Append(IsTask);

        return true;
    }

    /// <inheritdoc />
    public virtual bool Equals(RecordType? other) => (object)this == other || (base.Equals(other) &&
        EqualityComparer<string?>.Default.Equals(_description, other._description) &&
        EqualityComparer<string?>.Default.Equals(_groupParentId, other._groupParentId) &&
        EqualityComparer<RecordTypeMetaData?>.Default.Equals(_metaData, other._metaData) &&
        EqualityComparer<string>.Default.Equals(_name, other._name) &&
        EqualityComparer<StyleMetaData>.Default.Equals(_style, other._style) &&
        EqualityComparer<string?>.Default.Equals(_subsectionParentId, other._subsectionParentId) &&
        EqualityComparer<RecordType?>.Default.Equals(_groupParent, other._groupParent) &&
        EqualityComparer<RecordType?>.Default.Equals(_subsectionParent, other._subsectionParent));

    /// <summary>
    /// Copy constructor.
    /// </summary>
    /// <param name="original"></param>
    protected RecordType(RecordType original) : base(original)
    {
        _description = original._description;
        _groupParentId = original._groupParentId;
        _metaData = original._metaData;
        _name = original._name;
        _style = original._style;
        _subsectionParentId = original._subsectionParentId;
        // The parent objects are shared with the original, not copied, so a with-copy reads the
        // same cached parents.
        _groupParent = original._groupParent;
        _subsectionParent = original._subsectionParent;
    }
}
