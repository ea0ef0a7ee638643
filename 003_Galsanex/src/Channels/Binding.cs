using System;
using System.Collections.Generic;
using System.IO;
using Galsanex.Channels.Models;

namespace Galsanex.Channels;

/// <summary>
/// Binds a source channel's records of one template to a target channel, with the field mappings
/// between their record types.
/// </summary>
public class Binding
{
    public Binding(string targetChannelName, string filter, string sourceChannelName, string templateFileName,
        string sourceRecordType, string targetRecordType)
    {
        TargetChannelName = targetChannelName;
        Filter = filter;
        SourceChannelName = sourceChannelName;
        TemplateFileName = templateFileName;
        SourceRecordType = sourceRecordType;
        TargetRecordType = targetRecordType;
    }

    public string TargetChannelName { get; }

    public string Filter { get; }

    public string SourceChannelName { get; }

    /// <summary>The template file (with extension) whose records the binding carries.</summary>
    public string TemplateFileName { get; }

    public string SourceRecordType { get; }

    public string TargetRecordType { get; }

    public IDictionary<string, string>? ConfigurationOptions { get; init; }

    public IList<Mapping> Mappings { get; init; } = new List<Mapping>();

    /// <summary>
    /// True when the binding's template file has the given name, without extension (case ignored).
    /// </summary>
    public bool MatchesTemplate(string templateFileNameWithoutExtension)
    {
        return string.Equals(Path.GetFileNameWithoutExtension(TemplateFileName), templateFileNameWithoutExtension,
            StringComparison.OrdinalIgnoreCase);
    }
}
