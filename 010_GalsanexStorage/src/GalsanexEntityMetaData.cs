using Newtonsoft.Json;
using SQLite;

namespace Galsanex.Storage;

/// <summary>
/// Metadata for a given object being synchronized.
/// </summary>
[Table("galsanex_entity")]
public record GalsanexEntityMetaData
{
    /// <summary>
    /// The serialized entity as JSON
    /// </summary>
    [JsonProperty(PropertyName = EntityColumn)]
    [Column(EntityColumn)]
    public string? EntityJson { get; init; }

    /// <summary>
    /// The type of data of the entity.
    /// </summary>
    [JsonProperty(PropertyName = TypeColumn)]
    [Column(TypeColumn)]
    public GalsanexDataType EntityType { get; init; }

    /// <summary>
    /// The ID of the item.
    /// </summary>
    [JsonProperty(PropertyName = IdColumn)]
    [Column(IdColumn)]
    public string? Id { get; init; }

    /// <summary>
    /// The column name for the serialized entity as JSON.
    /// </summary>
    public const string EntityColumn = "entity";

    /// <summary>
    /// The column name for the ID of the item.
    /// </summary>
    public const string IdColumn = "id";

    /// <summary>
    /// The column name for the GalsanexDataType.
    /// </summary>
    public const string TypeColumn = "type";
}
