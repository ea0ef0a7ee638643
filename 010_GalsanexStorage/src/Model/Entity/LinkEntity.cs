/*
 * Persisted link row connecting a source record to a target record through a record type trait,
 * with an optional index. It is stored in table "galsanex_link" and its ids use camelCase JSON
 * names.
 */
using Microsoft.Datasync.Client;

using Newtonsoft.Json;

namespace Galsanex.Storage.Model.Entity;

[DataTable("galsanex_link")]
internal record LinkEntity(string RecordTypeTraitId, string RecordId, string TargetRecordId, int? Index) : GalsanexEntityBase(GalsanexDataType.Link)
{
    /// <summary>
    /// Parameterless form with empty ids and no index.
    /// </summary>
    private LinkEntity() : this(string.Empty, string.Empty, string.Empty, null)
    {
    }

    [JsonProperty("recordTypeTraitId")]
    public string RecordTypeTraitId { get; init; } = RecordTypeTraitId;

    [JsonProperty("recordId")]
    public string RecordId { get; init; } = RecordId;

    [JsonProperty("targetRecordId")]
    public string TargetRecordId { get; init; } = TargetRecordId;

    public int? Index { get; init; } = Index;
}
