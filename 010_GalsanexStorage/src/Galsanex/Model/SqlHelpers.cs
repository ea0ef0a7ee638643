/*
 * Maps the storage's data types to and from SQLite column type names, and turns query comparisons
 * into SQL operators. ToSqliteDataType builds a declared column type and appends the _JARRAY
 * suffix for list traits. ToDataType reads a name back into a data type and an optional value
 * type, removing that suffix and resolving the rest again. The methods share only the suffix
 * constant and keep no state.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Model
{
    internal static class SqlHelpers
    {
        /// <summary>
        /// Marks a column whose values are stored as a JSON array. It is matched case-insensitively
        /// when column types are read back.
        /// </summary>
        public const string JsonArrayColumnPostFix = "_JARRAY";

        /// <summary>
        /// Returns the SQL Data Type for the <see cref="JTokenType"/>, returning
        /// an empty string if no type is found.
        /// </summary>
        public static string ToSqlDataType(this JTokenType tokenType)
        {
            // Token kinds with no column type (None, Null, Undefined, Raw, Guid) give an empty
            // string. Arrays map straight to the text list form.
            return tokenType switch
            {
                JTokenType.None => string.Empty,
                JTokenType.Object => "JSON",
                JTokenType.Array => "TEXT_JARRAY",
                JTokenType.Integer => "INTEGER",
                JTokenType.Float => "REAL",
                JTokenType.String => "TEXT",
                JTokenType.Boolean => "BOOLEAN",
                JTokenType.Null => string.Empty,
                JTokenType.Undefined => string.Empty,
                JTokenType.Date => "DATETIME",
                JTokenType.Raw => string.Empty,
                JTokenType.Bytes => "BLOB",
                JTokenType.Guid => string.Empty,
                JTokenType.Uri => "TEXT",
                JTokenType.TimeSpan => "TIME",
                _ => throw new ArgumentOutOfRangeException(nameof(tokenType), tokenType, null)
            };
        }
        

        /// <summary>
        /// Converts a <see cref="DataType"/> to the SQL type.
        /// </summary>
        public static string ToSqliteDataType(this DataType dataType, int? valueType = null)
        {
            // Number maps to INTEGER and Decimal to REAL. An unlisted value throws before any list
            // handling.
            var type = dataType switch
            {
                DataType.String => "TEXT",
                DataType.Number => "INTEGER",
                DataType.Decimal => "REAL",
                DataType.Bool => "BOOLEAN",
                DataType.DateTime => "DATETIME",
                DataType.Logic => "JSON",
                DataType.Link => "LINK",
                DataType.Blob => "BLOB",
                DataType.GeoSpatial => "GEOMETRY",
                DataType.Attachment => "JSON",
                _ => throw new ArgumentOutOfRangeException()
            };

            // A JSON type stays plain JSON even for a list trait. For example, a String trait that
            // IsListTrait reports as a list gives TEXT_JARRAY, while a single String trait gives
            // TEXT.
            if (!dataType.IsListTrait(valueType) || type == "JSON")
                return type;
            
            return type + JsonArrayColumnPostFix;
        }

        /// <summary>
        /// Converts a SQLite Data type back to a friendly name
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static (DataType?, ValueType?) ToDataType(string type)
        {
            // Lower-casing makes the match case-insensitive, so INT, Int and int all give Number.
            // The value type stays null unless the name pins down something more specific.
            switch (type.ToLowerInvariant())
            {
                case "integer":
                case "tinyint":
                case "int":
                case "bigint":
                case "smallint":
                case "mediumint":
                    return (DataType.Number, default);
                
                case "numeric":
                case "double":
                case "double precision":
                case "real":
                case "float":
                    return (DataType.Decimal, default);
                
                case "blob":
                    return (DataType.Blob, default);
                
                case "boolean":
                case "bit":
                case "bool":
                    return (DataType.Bool, default);
                
                case "date":
                    return (DataType.DateTime, default);
                
                // Only datetime carries a value type. Plain date gives DateTime with none.
                case "datetime":
                    return (DataType.DateTime, ValueType.DateTime);
                
                case "geometry":
                case "geom":
                    return (DataType.GeoSpatial, default);
                
                case "polygon":
                    return (DataType.GeoSpatial, ValueType.GeoSpatial_Polygon);
                
                case "polyline":
                case "linestring":
                    return (DataType.GeoSpatial, ValueType.GeoSpatial_Line);
                
                case "point":
                    return (DataType.GeoSpatial, ValueType.GeoSpatial_Point);
                
                // All multi-part and collection geometry names collapse to the multipolygon value
                // type.
                case "multipoint":
                case "multipolygon":
                case "multigeometry":
                case "multipolyline":
                case "multilinestring":
                case "geometrycollection":
                    return (DataType.GeoSpatial, ValueType.GeoSpatial_MultiPolygon);
                
                case "varchar":
                case "string":
                case "text":
                    return (DataType.String, default);

                case "link":
                    return (DataType.Link, default);

                // Logic and Attachment traits are both declared JSON. Only attachments hold record
                // values, so a column read back without its stored trait is taken as one.
                case "json":
                    return (DataType.Attachment, default);
                
                default:
                    // A name containing the suffix has it removed and is resolved again. For
                    // example, TEXT_JARRAY becomes TEXT and gives String.
                    if (type.ToUpperInvariant().Contains(JsonArrayColumnPostFix))
                    {
                        var (dType, valType) = ToDataType(type.ToUpperInvariant().Replace(JsonArrayColumnPostFix, string.Empty));

                        // If the inner name sets no value type, the list value type from the data
                        // type is used instead. An unknown inner name leaves both null, because
                        // dType?. gives null.
                        return (dType, valType ?? (ValueType?)dType?.GetListValueType());
                    }

                    // Other names containing text, such as mediumtext, are read as String.
                    // Anything else gives two nulls.
                    if (type.ToLowerInvariant().Contains("text"))
                        return (DataType.String, default);
                    
                    return (default, default);
            }
        }
        
        /// <summary>
        /// Gives the SQL operator for a comparison. Contains and DoesNotContain become like and not
        /// like with no wildcards added, and the two emptiness checks become null tests.
        /// </summary>
        public static string ToSqlComparison(this Comparison comparison)
        {
            switch (comparison)
            {
                case Comparison.Equal:
                    return "=";
                
                case Comparison.GreaterThan:
                    return ">";
                
                case Comparison.LessThan:
                    return "<";
                
                case Comparison.GreaterThanOrEqual:
                    return ">=";
                
                case Comparison.LessThanOrEqual:
                    return "<=";
                
                case Comparison.Contains:
                    return "like";
                
                case Comparison.DoesNotContain:
                    return "not like";
                
                case Comparison.IsNotNullOrEmpty:
                    return "is not null";
                
                case Comparison.IsNullOrEmpty:
                    return "is null";
                
                case Comparison.NotEqual:
                    return "!=";
                
                // Between takes two bounds and has no single operator here, so it throws
                // InvalidOperationException. Unlisted values throw ArgumentOutOfRangeException.
                case Comparison.Between:                    
                    throw new InvalidOperationException("query cannot be auto generated with 'between' comparison");
                
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
