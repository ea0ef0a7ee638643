/*
 * Holds the drawing style of an item (icon, color and optional line style, opacity, scale, stroke
 * and stroke thickness) and serializes it through MetaDataBase, leaving unset optional values out
 * of the JSON. GetEditableStyleProperties decides which of these settings apply to a set of
 * traits.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage.Model.MetaData;

public record StyleMetaData(int Icon, string Color)
{
    public static readonly StyleMetaData Empty = new(0, string.Empty);
    public string Serialize()
    {
        return MetaDataBase.Serialize(this);
    }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int? LineStyle { get; init; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? Opacity { get; init; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? Scale { get; init; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? Stroke { get; init; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? StrokeThickness { get; init; }
    /// <summary>
    /// Casts LineStyle without checking that it is a defined StrokeStyle, using 0 when unset;
    /// GetLineStyle in the extensions checks it and falls back instead.
    /// </summary>
    [JsonIgnore]
    public StrokeStyle StrokeStyle => (StrokeStyle)(LineStyle ?? default(int));

    public static StyleProperties GetEditableStyleProperties(IEnumerable<Trait> traits)
    {
        // Color and icon are always editable; each geospatial trait adds flags by its value type
        // and the flags of all traits are combined. For example, a point trait and a line trait
        // together also give Scale, StrokeThickness and LineStyle; other traits and value types
        // add nothing.
        StyleProperties result = StyleProperties.Color | StyleProperties.Icon;

        foreach (Trait trait in traits)
        {
            if (trait.DataType != DataType.GeoSpatial)
            {
                continue;
            }

            switch (trait.ValueType)
            {
                case (int)GeoSpatialValueTypes.Point:
                    result |= StyleProperties.Scale;
                    break;
                case (int)GeoSpatialValueTypes.Line:
                    result |= StyleProperties.StrokeThickness | StyleProperties.LineStyle;
                    break;
                case (int)GeoSpatialValueTypes.Polygon:
                case (int)GeoSpatialValueTypes.Heatmap:
                    result |= StyleProperties.Opacity | StyleProperties.StrokeThickness | StyleProperties.LineStyle;
                    break;
            }
        }
        return result;
    }
}
