using Newtonsoft.Json;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Storage.Template;

/// <summary>
/// The summary of a record type read from a template file: its id, name, style and parents.
/// </summary>
public record RecordTypeInfo
{
    [JsonProperty("id")]
    public string Id { get; init; }

    [JsonProperty("name")]
    public string Name { get; init; }

    [JsonProperty("style")]
    public StyleMetaData Style { get; init; }

    [JsonProperty("groupParentId")]
    public string GroupParentId { get; init; }

    [JsonProperty("subsectionParentId")]
    public string SubsectionParentId { get; init; }
}
