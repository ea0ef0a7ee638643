/*
 * Links a record type to a trait as a row of galsanex_record_type_trait, holding the two ids. The
 * base class is given the RecordTypeTrait data type and the owner id.
 */
using Microsoft.Datasync.Client;
using Newtonsoft.Json;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Storage.Model.Entity;

[DataTable("galsanex_record_type_trait")]
record class RecordTypeTraitEntity : GalsanexEntityWithMetaData<RecordTypeTraitMetaData>
{
    public RecordTypeTraitEntity(string RecordTypeId, string TraitId, string OwnedById)
        : base(GalsanexDataType.RecordTypeTrait, OwnedById)
    {
        this.RecordTypeId = RecordTypeId;
        this.TraitId = TraitId;
    }

    [JsonProperty("recordTypeId")]
    public string RecordTypeId { get; init; }

    [JsonProperty("traitId")]
    public string TraitId { get; init; }

    #region Private constructors and methods

    // The default constructor is used for deserialization.
    internal RecordTypeTraitEntity() : this(string.Empty, string.Empty, string.Empty) { }

    /// <summary>
    /// Nullable, so a link with no explicit position keeps SortOrder null rather than 0.
    /// </summary>
    [JsonProperty("sortOrder")]
    public int? SortOrder { get; init; }

    [JsonProperty("relatedRecordTypeId")]
    public string RelatedRecordTypeId { get; init; }
    #endregion
}
