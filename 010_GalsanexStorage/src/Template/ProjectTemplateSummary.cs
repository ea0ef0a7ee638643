using Newtonsoft.Json;

namespace Galsanex.Storage.Template;

/// <summary>
/// Represents a summary of the project template.
/// </summary>
/// <param name="TemplateInfo">The template info</param>
/// <param name="Forms">The record types in the template</param>
public record ProjectTemplateSummary(TemplateInfo TemplateInfo, List<RecordTypeInfo> Forms)
{
    /// <summary>
    /// Basic information about the template.
    /// </summary>
    [JsonProperty("info")]
    public TemplateInfo TemplateInfo { get; init; } = TemplateInfo;

    /// <summary>
    /// The record types in the template.
    /// </summary>
    [JsonProperty("recordTypes")]
    public List<RecordTypeInfo> Forms { get; init; } = Forms;
}
