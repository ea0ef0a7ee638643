/*
 * Holds one map reference item: an identifier, color, icon, layer name, optional geometry and its
 * attributes as display strings. The constructor runs every attribute key through FormatKey and
 * turns null values into empty strings. It then derives Name from those converted attributes, so
 * Attributes must be assigned before GetName runs.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using System.Globalization;

namespace Galsanex.ViewModel.Map;

public class ReferenceRecord
{
    public ReferenceRecord(string id,
                           string color,
                           AppIcon icon,
                           List<KeyValuePair<string, object>> attributes,
                           string referenceLayer,
                           IGeometry? geometry = null)
    {
        Id = id;
        Color = color;
        // ToDictionary throws if two raw keys format to the same text; for example "site_name" and
        // "SITE NAME" both become "Site Name".
        Attributes = attributes.ToDictionary(kvp => FormatKey(kvp.Key),
                                             kvp => kvp.Value?.ToString() ?? "");
        Icon = icon;
        ReferenceLayer = referenceLayer;
        Geometry = geometry;
        Name = GetName();
    }

    public string Id { get; init; }


    public string Name { get; init; }


    public AppIcon Icon { get; init; }


    public string Color { get; init; }


    public string ReferenceLayer { get; init; }


    public Dictionary<string, string> Attributes { get; init; }


    public IGeometry? Geometry { get; init; }

    /// <summary>
    /// Underscores become spaces and the text is lowercased before title-casing, because
    /// ToTitleCase leaves all-uppercase words unchanged; "ROAD_TYPE" becomes "Road Type".
    /// </summary>
    public static string
        FormatKey(string key) =>
        CultureInfo.CurrentCulture.TextInfo.ToTitleCase(key.Replace('_', ' ')
                                                           .ToLower());

    /// <summary>
    /// The lookup only succeeds if ReservedTraits.NameResource equals a formatted key; a missing or
    /// blank value falls back to Id.
    /// </summary>
    private string GetName()
    {
        if (Attributes.TryGetValue(ReservedTraits.NameResource,
                                   out var name) &&
            !string.IsNullOrWhiteSpace(name))
            return name;
        return Id;
    }
}
