/*
 * Describes a row of the galsanex_record_type table: a named, styled record type with an optional
 * description and parent ids. The base class is given the RecordType data type and the owner id.
 */
using Microsoft.Datasync.Client;
using Newtonsoft.Json;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Storage.Model.Entity;

[DataTable("galsanex_record_type")]
record class RecordTypeEntity : GalsanexEntityWithMetaData<RecordTypeMetaData>
{
    public RecordTypeEntity(string Name, StyleMetaData Style, string OwnedById)
        : base(GalsanexDataType.RecordType, OwnedById)
    {
        this.Name = Name;
        this.Style = Style;
    }

    public string Name { get; init; }

    public StyleMetaData Style { get; init; }

    #region Private constructors and methods

    // The default constructor is used for deserialization.
    internal RecordTypeEntity() : this(string.Empty, new StyleMetaData(0, string.Empty), string.Empty) { }

    public string Description { get; init; }

    /// <summary>
    /// Only these two parent ids carry explicit JSON names; Name, Style and Description use the
    /// serializer's default naming.
    /// </summary>
    [JsonProperty("groupParentId")]
    public string GroupParentId { get; init; }

    [JsonProperty("subsectionParentId")]
    public string SubsectionParentId { get; init; }
    #endregion
}
