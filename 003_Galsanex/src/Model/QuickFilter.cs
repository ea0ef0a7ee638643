/*
 * A saved filter: a required query plus optional visible columns and name, each left out of
 * serialized JSON when unset.
 */
using Newtonsoft.Json;

namespace Galsanex.Model;

public record QuickFilter
{
    public required Galsanex.Storage.Model.Query.RecordQuery Query { get; init; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public (RecordColumnHeaderType HeaderType, string HeaderName)[]? VisibleColumns { get; init; } = null;

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? Name { get; init; } = null;
}
