using System.Collections.Generic;

namespace Galsanex.Channels.Models;

/// <summary>
/// Maps one field of a channel binding's source record type to a field of its target record type.
/// </summary>
public class Mapping
{
    public Mapping(string sourceFieldKey, string targetFieldKey, IDictionary<string, string>? transformationOptions,
        IDictionary<string, string>? configurationOptions)
    {
        SourceFieldKey = sourceFieldKey;
        TargetFieldKey = targetFieldKey;
        TransformationOptions = transformationOptions;
        ConfigurationOptions = configurationOptions;
    }

    public string SourceFieldKey { get; }

    public string TargetFieldKey { get; }

    public IDictionary<string, string>? TransformationOptions { get; }

    public IDictionary<string, string>? ConfigurationOptions { get; }
}
