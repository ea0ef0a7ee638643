/*
 * Describes a data field by name, schema id, data type and optional value type, compared by value
 * so it can serve as a dictionary or set key. Create builds one from a KML SimpleField declared
 * under a given schema and maps the field's type name through ToDataType.
 */
using System;
using SharpKml.Dom;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Data
{
    public struct FieldInfo
    {
        public string Name { get; set; }

        public string SchemaId { get; set; }

        public DataType DataType { get; set; }

        public int? ValueType { get; set; }

        public bool Equals(FieldInfo other)
        {
            // All four properties must match, and two null Names or two null SchemaIds count as
            // equal.
            return string.Equals(Name, other.Name) && string.Equals(SchemaId, other.SchemaId) && DataType == other.DataType && ValueType == other.ValueType;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            return obj is FieldInfo && Equals((FieldInfo)obj);
        }

        /// <summary>
        /// Overrides the Object.GetHashCode() method.
        /// </summary>
        public override int GetHashCode()
        {
            // The multiply-and-xor steps may overflow, and unchecked makes them wrap instead of
            // throwing in a checked build.
            unchecked
            {
                var hashCode = (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (SchemaId != null ? SchemaId.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (int)DataType;
                // A null ValueType hashes to 0, which agrees with Equals treating two nulls as
                // equal.
                hashCode = (hashCode * 397) ^ ValueType.GetHashCode();
                return hashCode;
            }
        }

        public static FieldInfo Create(SimpleField field, string schemaId)
        {
            // ValueType stays null, so a field built here equals only fields that also have no
            // value type.
            return new FieldInfo
            {
                Name = field.Name,
                DataType = ToDataType(field.FieldType),
                SchemaId = schemaId,
            };
        }

        public static DataType ToDataType(string fieldType)
        {
            switch (fieldType)
            {
                case "string":
                    return DataType.String;
                case "ushort":
                case "int":
                case "uint":
                case "short":
                    return DataType.Number;
                case "double":
                case "float":
                    return DataType.Decimal;
                case "bool":
                    return DataType.Bool;
                // Unrecognised type names, and a null fieldType, fall back to String, so every
                // input maps to some type.
                default:
                    return DataType.String;
            }
        }
    }
}
