using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// Chooses the mapped-field kind for a trait from its data type and value type and registers it
    /// on the source. A trait whose type cannot be fed by the given fields still gets a
    /// NotSupportedMappedField, so every call with at least one source field leaves a mapping for
    /// the trait's name. MapFieldAsPassthrough skips this choice and maps a source field onto
    /// itself.
    /// </summary>
    public static class MappedImportableSourceExtensions
    {
        public static void MapFieldAsPassthrough(this MappedImportableSource source, ImportableField sourceField)
        {
            source.MapField(new PassThroughMappedImportableField(sourceField));
        }

        public static void MapFieldToTrait(this MappedImportableSource source, Trait trait, params ImportableField[] sourceFields)
        {
            // With no source fields nothing is registered, not even the unsupported placeholder.
            if (sourceFields.Length == 0)
            {
                return;
            }

            MappedImportableField? mappedField = null;

            switch (trait.DataType)
            {
                case DataType.Bool:
                case DataType.Number:
                case DataType.Decimal:
                case DataType.String:
                case DataType.Attachment:
                    // String traits whose value type is a list become select lists, which receive
                    // the source's storage; that may be null if the source was built without one.
                    if (trait.DataType == DataType.String && trait.ValueType == (int)TraitValueTypes.StringValueTypes.List)
                    {
                        mappedField = new MappedImportableSelectList(trait, sourceFields, source.Storage);
                        break;
                    }
                    mappedField = new MappedImportableField(trait, sourceFields);
                    break;
                case DataType.DateTime:
                    mappedField = new MappedImportableDateTime(trait, sourceFields);
                    break;
                case DataType.GeoSpatial:
                    // With several fields, only a Point trait is supported, for example separate X
                    // and Y columns combined into a point; any other geometry type falls through
                    // to the unsupported placeholder.
                    if (sourceFields.Length > 1)
                    {
                        if (trait.ValueType is (int)TraitValueTypes.GeoSpatialValueTypes.Point
                            && (sourceFields.Length > 1 || sourceFields[0].DataType == DataType.String))
                        {
                            mappedField = new MappedImportablePoint(trait, source.SpatialServices, sourceFields);
                        }
                    }
                    else if (sourceFields.Length == 1 && sourceFields[0].DataType == DataType.String
                         && trait.ValueType is (int)TraitValueTypes.GeoSpatialValueTypes.Point)
                    {
                        mappedField = new MappedImportablePoint(trait, source.SpatialServices, sourceFields);
                    }
                    else if (sourceFields.Length == 1 && sourceFields[0] is ImportableGeometryField geoField &&
                      (int)geoField.GeometryType == trait.ValueType ||
                      sourceFields[0].DataType == DataType.GeoSpatial && sourceFields[0].DataValueType == trait.ValueType)
                    {
                        mappedField = new PassThroughMappedImportableField(sourceFields[0], trait);
                    }
                    break;
                case DataType.Link:
                    // Links are passed through only from one link field of the same value type;
                    // anything else is unsupported.
                    if (sourceFields.Length == 1 && sourceFields[0].DataType == DataType.Link && sourceFields[0].DataValueType == trait.ValueType)
                    {
                        mappedField = new PassThroughMappedImportableField(sourceFields[0], trait);
                    }
                    break;
            }

            // Covers data types with no case above as well as branches that found no matching
            // field shape.
            if (mappedField is null)
            {
                mappedField = new NotSupportedMappedField(trait);
            }

            source.MapField(mappedField);
        }
    }
}
