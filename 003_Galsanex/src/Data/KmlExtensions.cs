/*
 * Converts parsed KML objects into the values the importer stores: geometry kinds, field data
 * types, ids and names, colors, style metadata, timestamps and GeoJSON lines. Style handling
 * starts at GetStyleMetaData, which hands one Style to the point, line or polygon helper. Each
 * helper returns a changed copy of the StyleMetaData record through `with`, so calls chain without
 * shared state. GetId and GetIdOrName write a generated id back into the KML object, so later
 * calls on the same object return the same id. Black and white count as "no color" throughout, so
 * neither becomes a stored color.
 */
using System;
using System.Linq;
using GeoJSON.Net.Geometry;

using SharpKml.Base;
using SharpKml.Dom;
using Galsanex.Data.Import;
using Galsanex.Storage.Model.TraitValueTypes;
using Geometry = SharpKml.Dom.Geometry;

namespace Galsanex.Data
{
    internal static class KmlExtensions
    {
        public const string DefaultColor = "#26C6DA";
        /// <summary>
        /// Checks every style's icon color first, then every label color, then polygon, then line,
        /// returning the first one that is neither black nor white. For example, with styles A
        /// (white icon, blue line) and B (red label), it returns red, because labels are checked
        /// before lines. It returns null when styles is null or nothing qualifies.
        /// </summary>
        internal static Color32? GetColorFromStyle(params Style[] styles) => styles?.FirstOrDefault(s => s.Icon?.Color.IsNotNullOrBlackOrWhite() == true)?.Icon.Color
                    ?? styles?.FirstOrDefault(s => s.Label?.Color.IsNotNullOrBlackOrWhite() == true)?.Label.Color
                    ?? styles?.FirstOrDefault(s => s.Polygon?.Color.IsNotNullOrBlackOrWhite() == true)?.Polygon.Color
                    ?? styles?.FirstOrDefault(s => s.Line?.Color.IsNotNullOrBlackOrWhite() == true)?.Line.Color;

        /// <summary>
        /// Returns null for geometry kinds it does not map. A GX.Track counts as a line.
        /// </summary>
        internal static (GeoSpatialValueTypes type, bool hasMultipleGeometries)? GetGeometryDetails(this Geometry geometry)
        {
            if (geometry is MultipleGeometry multipleGeometry)
            {
                if (multipleGeometry.Geometry.Count == 0)
                {
                    return null;
                }

                // A MultipleGeometry takes the kind of its first child only, checked recursively.
                // The flag is true when there is more than one child, so a single-child container
                // reads the same as its plain geometry.
                var geometryDetail = multipleGeometry.Geometry.First().GetGeometryDetails();
                if (geometryDetail is null)
                {
                    return null;
                }

                return (multipleGeometry.Geometry.Count == 1)
                    ? (geometryDetail.Value.type, false)
                    : (geometryDetail.Value.type, true);
            }
            var type = geometry switch
            {
                SharpKml.Dom.Point _ => GeoSpatialValueTypes.Point,
                SharpKml.Dom.Polygon _ => GeoSpatialValueTypes.Polygon,
                SharpKml.Dom.LineString _ => GeoSpatialValueTypes.Line,
                SharpKml.Dom.GX.Track _ => GeoSpatialValueTypes.Line,
                _ => (GeoSpatialValueTypes?)null
            };
            if (type is null)
            {
                return null;
            }
            else
            {
                return (type.Value, false);
            }
        }

        internal static Galsanex.Storage.Model.DataType GetDataType(this SimpleField simpleField)
        {
            // Any type name not listed here, including null, falls back to String. For example,
            // "uint" becomes Number and "float" becomes Decimal.
            return simpleField.FieldType switch
            {
                "ushort" => Galsanex.Storage.Model.DataType.Number,
                "int" => Galsanex.Storage.Model.DataType.Number,
                "uint" => Galsanex.Storage.Model.DataType.Number,
                "short" => Galsanex.Storage.Model.DataType.Number,
                "double" => Galsanex.Storage.Model.DataType.Decimal,
                "float" => Galsanex.Storage.Model.DataType.Decimal,
                "bool" => Galsanex.Storage.Model.DataType.Bool,
                _ => Galsanex.Storage.Model.DataType.String,
            };
        }

        internal static string GetId(this Feature feature)
        {
            // Uses the first ExtendedData entry named as the generated-id field, even when its
            // value is empty.
            var data = feature.ExtendedData?.Data?.FirstOrDefault(d => d.Name == ImportableField.GeneratedId.Name);
            if (data != null)
            {
                return data.Value;
            }

            data = new SharpKml.Dom.Data
            {
                Name = ImportableField.GeneratedId.Name,
                Value = Storage.Model.Helpers.GalsanexId.New(),
            };

            feature.ExtendedData ??= new ExtendedData();
            feature.ExtendedData.AddData(data);
            return data.Value;
        }

        internal static string GetIdOrName(this Schema schema)
        {
            var id = schema.Id;
            if (string.IsNullOrEmpty(id))
            {
                id = schema.Name;
            }

            // When both Id and Name are empty, the generated id is written into schema.Id so later
            // calls stay stable. Only the returned copy has HTML removed; the schema keeps the raw
            // Id.
            if (string.IsNullOrEmpty(id))
            {
                schema.Id = Storage.Model.Helpers.GalsanexId.New();
                id = schema.Id;
            }

            return StripHtml(id);
        }

        internal static string GetName(this Feature feature)
        {
            var name = StripHtml(feature.Name);
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }

            // The generated-name value is returned without HTML stripping. If it is missing too,
            // the CLR type name is used, such as "Placemark".
            var nameData = feature.ExtendedData?.Data?.FirstOrDefault(d => d.Name == ImportableField.GeneratedName.Name);
            if (!string.IsNullOrEmpty(nameData?.Value))
            {
                return nameData.Value;
            }

            return feature.GetType().Name;
        }

        internal static Galsanex.Storage.Model.MetaData.StyleMetaData? GetStyleMetaData(this Style? style, Galsanex.Storage.Model.TraitValueTypes.GeoSpatialValueTypes? geometryType = null)
        {
            if (style is null)
            {
                return null;
            }

            var styleData = Galsanex.Storage.Model.MetaData.StyleMetaData.Empty;

            // If the geometry is the same as the style, use the style as it was meant to be
            if (geometryType != null && geometryType != Galsanex.Storage.Model.TraitValueTypes.GeoSpatialValueTypes.MultiGeometry)
            {
                switch (geometryType)
                {
                    case Galsanex.Storage.Model.TraitValueTypes.GeoSpatialValueTypes.Point:
                    case Galsanex.Storage.Model.TraitValueTypes.GeoSpatialValueTypes.Heatmap:
                        styleData = GetPointStyle(style, styleData);
                        break;
                    case Galsanex.Storage.Model.TraitValueTypes.GeoSpatialValueTypes.Line:
                        styleData = GetLineStyle(style, styleData);
                        break;
                    case Galsanex.Storage.Model.TraitValueTypes.GeoSpatialValueTypes.Polygon:
                        styleData = GetPolygonStyle(style, styleData);
                        break;
                    default:
                        // do nothing
                        break;
                }
            }
            else
            {
                // Try to figure out if the geometry matches the type that the style was supposed to be applied on
                if (style.Icon?.Color.IsNotNullOrBlackOrWhite() == true && styleData.Color == string.Empty)
                {
                    styleData = GetPointStyle(style, styleData);
                }
                if (style.Line?.Color.IsNotNullOrBlackOrWhite() == true && styleData.Color == string.Empty)
                {
                    styleData = GetLineStyle(style, styleData);
                }
                // Line width is copied whenever present, even when another section set the color.
                if (style.Line?.Width.HasValue == true)
                {
                    styleData = styleData with { StrokeThickness = style.Line.Width };
                }
                if (style.Polygon?.Color.IsNotNullOrBlackOrWhite() == true && styleData.Color == string.Empty)
                {
                    styleData = GetPolygonStyle(style, styleData);
                }
                if (geometryType == Storage.Model.TraitValueTypes.GeoSpatialValueTypes.MultiGeometry)
                {
                    styleData = styleData with { Icon = 166 };
                }
            }

            // The fallbacks work as a chain. A missing color takes the stroke, or DefaultColor if
            // there is no stroke, and the stroke then copies the color. For a polygon with only a
            // red line, Color and Stroke both become "#FF0000".
            if (string.IsNullOrEmpty(styleData.Color))
            {
                styleData = styleData with { Color = styleData.Stroke ?? DefaultColor };
            }
            if (styleData.Stroke == null)
            {
                styleData = styleData with { Stroke = styleData.Color };
            }
            // ToHex writes uppercase hex, so this exact-case comparison matches its output.
            if (styleData.Color == "#FFFFFF")
            {
                styleData = styleData with { Color = "#F0F0F0" }; // Make it not quite white
            }

            return styleData;
        }

        private static Storage.Model.MetaData.StyleMetaData GetPolygonStyle(Style style, Storage.Model.MetaData.StyleMetaData styleData)
        {
            styleData = styleData with { Icon = 73 };
            var color = style.Polygon?.Color;
            if (color.IsNotNullOrBlackOrWhite())
            {
                styleData = styleData with { Color = color.ToHex() };
            }

            // Only an explicit Fill of false clears opacity; a missing Fill leaves it as it was.
            if (style.Polygon?.Fill == false)
            {
                styleData = styleData with { Opacity = 0 };
            }

            // The outline comes from the line section only when no stroke is set yet. Stroke and
            // thickness already on the record take precedence.
            if (style.Line?.Color.IsNotNullOrBlackOrWhite() == true && styleData.Stroke == null)
            {
                styleData = styleData with { Stroke = style.Line?.Color.ToHex() };
            }
            if (style.Line?.Width.HasValue == true && styleData.StrokeThickness == null)
            {
                styleData = styleData with { StrokeThickness = style.Line?.Width };
            }

            return styleData;
        }

        private static Storage.Model.MetaData.StyleMetaData GetLineStyle(Style style, Storage.Model.MetaData.StyleMetaData styleData)
        {
            styleData = styleData with { Icon = 72 };
            var color = style.Line?.Color;
            if (color.IsNotNullOrBlackOrWhite())
            {
                // A line's color serves as both its color and its stroke.
                styleData = styleData with
                {
                    Color = color.ToHex(),
                    Stroke = color.ToHex()
                };
            }
            if (style.Line?.Width.HasValue == true)
            {
                styleData = styleData with { StrokeThickness = style.Line.Width };
            }
            return styleData;
        }

        private static Storage.Model.MetaData.StyleMetaData GetPointStyle(Style style, Storage.Model.MetaData.StyleMetaData styleData)
        {
            styleData = styleData with { Icon = 4 };
            // Only the icon color is read; a label color does not affect the point style.
            if (style.Icon?.Color.IsNotNullOrBlackOrWhite() == true)
            {
                styleData = styleData with { Color = style.Icon?.Color.ToHex() };
            }

            return styleData;
        }

        internal static DateTime? GetTimestamp(this Feature feature)
        {
            // Only a Timestamp yields a value. A time span or no time gives null.
            return (feature.Time as Timestamp)?.When;
        }

        internal static bool IsNotNullOrBlackOrWhite(this Color32? iconColor)
        {
            if (!iconColor.HasValue)
            {
                return false;
            }
            // Alpha is ignored, so fully transparent white still counts as white and returns
            // false.
            if ((iconColor.Value.Red == 0 && iconColor.Value.Green == 0 && iconColor.Value.Blue == 0)
                || (iconColor.Value.Red == 255 && iconColor.Value.Green == 255 && iconColor.Value.Blue == 255))
            {
                return false;
            }
            return true;
        }

        internal static string? StripHtml(this string? value)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            try
            {
                // The non-greedy pattern removes each tag separately, so "<b>Hi</b> <i>x</i>"
                // becomes "Hi x". If Replace throws, the text is kept as it was.
                value = System.Text.RegularExpressions.Regex.Replace(value!, @"<.*?>", String.Empty);
            }
            catch
            {
                // ignore
            }
            // Runs of blank lines shrink to one line break: "a\n\n\nb" becomes "a\nb". Trimming
            // happens only in this branch, so text without a double break keeps its outer
            // whitespace.
            if (value.Contains("\n\n"))
            {
                var sb = new System.Text.StringBuilder();
                char prev = default;
                foreach (char c in value)
                {
                    // A newline is dropped only when the character just before it was also a
                    // newline.
                    if (c != '\n' || prev != '\n')
                    {
                        sb.Append(c);
                    }
                    prev = c;
                }
                return sb.ToString().Trim();
            }
            return value;
        }

        internal static string ToHex(this Color32? color)
        {
            string? result = null;
            // Null and pure black both map to DefaultColor, and alpha is dropped. For example, red
            // 255, green 128, blue 0 gives "#FF8000".
            if (color.HasValue && (color.Value.Red != 0 || color.Value.Green != 0 || color.Value.Blue != 0))
            {
                result = $"#{color.Value.Red:X2}{color.Value.Green:X2}{color.Value.Blue:X2}";
            }
            return result ?? DefaultColor;
        }

        internal static GeoJSON.Net.Geometry.LineString? ToLineString(this CoordinateCollection coordinateCollection)
        {
            // An empty collection gives null rather than a line with no positions.
            if (coordinateCollection.Count < 1)
            {
                return null;
            }
            // Each KML coordinate becomes a GeoJSON Position built from latitude, longitude and
            // altitude, in that order.
            return new GeoJSON.Net.Geometry.LineString(coordinateCollection.Select(c => new Position(c.Latitude, c.Longitude, c.Altitude)));
        }
    }
}
