/*
 * Describes a row of the galsanex_record table: a named, dated record of a record type whose trait
 * values are kept as one JSON string. Newtonsoft attributes fix the JSON names, and the base class
 * is given the Record data type and the owner id.
 */
using Microsoft.Datasync.Client;
using Newtonsoft.Json;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Storage.Model.Entity;

[DataTable("galsanex_record")]
record class RecordEntity : GalsanexEntityWithMetaData<RecordMetaData>
{
    public RecordEntity(string RecordTypeId, string Name, string TraitDataJson, DateTimeOffset RecordDate, string OwnedById)
        : base(GalsanexDataType.Record, OwnedById)
    {
        this.RecordTypeId = RecordTypeId;
        this.Name = Name;
        this.TraitDataJson = TraitDataJson;
        this.RecordDate = RecordDate;
    }

    [JsonProperty("recordTypeId")]
    public string RecordTypeId { get; init; }

    [JsonProperty("name")]
    public string Name { get; init; }

    /// <summary>
    /// Trait values are stored unparsed as a string under "traitData", so reading individual traits
    /// needs a separate deserialization step.
    /// </summary>
    [JsonProperty("traitData")]
    public string TraitDataJson { get; init; }

    [JsonProperty("recordDate")]
    public DateTimeOffset RecordDate { get; init; }

    #region Private constructors and methods

    // The default constructor is used for deserialization.
    private RecordEntity() : this(string.Empty, string.Empty, string.Empty, DateTimeOffset.Now, string.Empty) { }

    /// <summary>
    /// Nullable, so an absent value (null) stays distinct from an explicit false.
    /// </summary>
    [JsonProperty("archived")]
    public bool? Archived { get; set; }

    /// <summary>
    /// Whether the record was added only as an optional placeholder (not counted as data).
    /// </summary>
    [JsonProperty("optional")]
    public bool Optional { get; set; }

    /// <summary>
    /// The four bounds are nullable and stay null unless set through an object initializer.
    /// </summary>
    [JsonProperty("maxX")]
    public double? MaxX { get; init; }

    [JsonProperty("maxY")]
    public double? MaxY { get; init; }

    [JsonProperty("minX")]
    public double? MinX { get; init; }

    [JsonProperty("minY")]
    public double? MinY { get; init; }

    [JsonProperty("style")]
    public StyleMetaData Style { get; init; }

    [JsonProperty("subsectionParentId")]
    public string SubsectionParentId { get; init; }
    #endregion
}
