using Newtonsoft.Json;

namespace Galsanex.Storage.Template;

/// <summary>
/// Name, icon and colour of a project template.
/// </summary>
public record TemplateInfo(string Name, int Icon, string Color)
{
    [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
    public string Description { get; init; }
}
