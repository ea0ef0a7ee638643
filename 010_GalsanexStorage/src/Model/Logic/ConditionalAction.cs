/*
 * Record naming an action type and a target trait, with optional data omitted from JSON when null.
 */
using Newtonsoft.Json;

namespace Galsanex.Storage.Model.Logic;

public record ConditionalAction
{
    public ConditionalActionType Type { get; set; }

    public string TargetTraitId { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public object Data { get; set; }
}
