/*
 * Describes one field an import source offers (display name, target reserved name, data type,
 * optional value type) and turns it into a storage Trait. The Trait is built lazily from these
 * values on first read, or replaced through SetTrait once a mapping picks an existing trait.
 * SetTrait checks that the replacement stays compatible. Derived records add geometry,
 * relationship and origin fields, and well-known fields are shared static instances.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// This class is used to describe a field that can be imported
    /// </summary>
    /// <param name="Name">Display / Source Name</param>
    /// <param name="ReservedName">Target Name, if known / mapped</param>
    /// <param name="DataType">Expected DataType</param>
    /// <param name="DataValueType">Expected Data ValueType, if not already specified in DataType</param>
    public record ImportableField(string Name, string ReservedName, DataType DataType, int? DataValueType = null, string? Description = null)
    {
        /// <summary>
        /// Shared well-known source fields; each has an empty, non-null description and a reserved
        /// name starting with galsanex_import.
        /// </summary>
        public static readonly ImportableField DescriptionField = new ImportableField(nameof(Description), "galsanex_import_description", DataType.String, null, string.Empty);
        public static readonly ImportableField IdField = new ImportableField("ID", "galsanex_import_id", DataType.String, null, string.Empty);
        public static readonly ImportableField NameField = new ImportableField(ReservedTraits.NameResource, "galsanex_import_name", DataType.String, null, string.Empty);
        public static readonly ImportableField TimestampField = new ImportableField("Timestamp", "galsanex_import_time", DataType.DateTime, null, string.Empty);
        
        // Used internally by importer to set non-provided values if needed;
        internal static readonly ImportableField GeneratedId = new ImportableField(nameof(GeneratedId), "Galsanex_GeneratedId", DataType.String, null, string.Empty);
        internal static readonly ImportableField GeneratedName = new ImportableField(nameof(GeneratedName), "Galsanex_GeneratedName", DataType.String, null, string.Empty);

        /// <summary>
        /// Cached trait, null until the Trait getter first runs or SetTrait is called. Record
        /// equality compares every instance field, so this cache and MetaData count toward
        /// equality, and a with-copy carries them over.
        /// </summary>
        private Trait _trait;

        internal ImportableFieldMetaData? MetaData { get; set; }
        /// <summary>
        /// The display name is the enum value's name, and the reserved name appends Geometry to it,
        /// so each geometry type gets a distinct target.
        /// </summary>
        public static ImportableGeometryField ForGeometry(GeoSpatialValueTypes geometryType)
        {
            return new ImportableGeometryField(geometryType.ToString(), $"{geometryType}Geometry", geometryType, string.Empty);
        }

        /// <summary>
        /// True if any given field's Name matches with ordinal, case-insensitive comparison
        /// (ReservedName is ignored); with no fields passed it returns false.
        /// </summary>
        public static bool MatchesAnyName(string name, params ImportableField[] fields)
        {
            return fields.Any(f => f.MatchesName(name));
        }

        public bool MatchesName(string name) => string.Equals(Name, name, StringComparison.OrdinalIgnoreCase);

        public Trait Trait
        {
            get {
                // Built once from the current values; reassigning MetaData after this first read
                // does not reach the cached trait.
                if (_trait is null)
                {
                    _trait = new Trait(Name, DataType)
                    {
                        ValueType = GetValueType(this),
                        Description = Description,
                        ReservedName = ReservedName,
                        MetaData = MetaData,
                    };
                }

                return _trait;
            }
        }

        /// <summary>
        /// An explicit DataValueType always wins; otherwise a default per data type is used, e.g.
        /// Float without a value type gives Float64, and a geometry field gives its GeometryType.
        /// </summary>
        internal static int? GetValueType(ImportableField field)
        {
            var valueType = field.DataValueType;
            if (valueType != null)
            {
                return field.DataValueType;
            }

            // Fallbacks when no explicit value type is set; GeoSpatial fields that are not
            // ImportableGeometryField, and Link or other types, yield null.
            return field.DataType switch
            {
                DataType.Decimal => (int)DecimalValueTypes.Default,
                DataType.Number => (int)NumberValueTypes.Default,
                DataType.Bool => (int)BoolValueTypes.Default,
                DataType.String => (int)StringValueTypes.Default,
                DataType.DateTime => (int)DateTimeValueTypes.DateAndTime,
                DataType.GeoSpatial when field is ImportableGeometryField geometry => (int)geometry.GeometryType,
                _ => null
            };
        }

        /// <summary>
        /// Replaces the cached trait with one chosen by a mapping after three checks: an active
        /// cached trait's Id cannot change, a cached trait's data type cannot change, and the new
        /// trait must have this field's DataType.
        /// </summary>
        internal void SetTrait(Trait trait)
        {
            if (_trait?.IsActive == true && trait.Id != _trait.Id)
            {
                throw new InvalidOperationException("Cannot changed ID of a mapped importable field");
            }

            if (_trait is not null && _trait.DataType != trait.DataType)
            {
                throw new InvalidOperationException("Data type should not be changed once initialized");
            }

            if (this.DataType != trait.DataType)
            {
                throw new InvalidOperationException($"Trait used for importable field should match the source data type ({this.DataType})");
            }

            // A fixed value type must match the trait's, except that a DateTime field accepts a
            // trait with the default DateTime value type.
            if (DataValueType is not null)
            {
                if (trait.ValueType != DataValueType)
                {
                    if (!(DataType is DataType.DateTime
                        && (trait.ValueType == (int)DateTimeValueTypes.Default)))
                    {
                        throw new InvalidOperationException($"The '{Name}' Trait's value type should match the one specified by the importable field ({this.DataValueType})");
                    }
                }
            }

            _trait = trait;
        }
    }

    /// <summary>
    /// Always GeoSpatial with no DataValueType; the geometry kind lives in GeometryType, which
    /// GetValueType and the display string read instead.
    /// </summary>
    public record ImportableGeometryField(string Name, string ReservedName, GeoSpatialValueTypes GeometryType, string? Description) : ImportableField(Name, ReservedName, DataType.GeoSpatial, null, Description);
    
    public record ImportableRelationshipField(string Name, string ReservedName, string RelatedFormName, string? Description, string? RelatedRecordTypeId = null) : ImportableField(Name, ReservedName, DataType.Link, null, Description)
    {
        /// <summary>
        /// Links to folders; the related form name is the Id of the hidden folder source
        /// descriptor.
        /// </summary>
        public readonly static ImportableRelationshipField FolderRelationshipField = new ImportableRelationshipField("Folder", "@FolderRelationship", 
            HiddenImportableSourceDescriptor.Folder.Id, string.Empty);
    }

    public record ImportableOriginField(string Name, Record Origin) : ImportableField(Name, Name, DataType.Link, null, null);

    public static class ImportableFieldExtensions
    {
        public static string GetDataTypeDisplayString(this ImportableField field)
        {
            // DataValueType is null for geometry fields, so the kind is passed from GeometryType
            // instead.
            if (field is ImportableGeometryField geom)
            {
                return ReservedTraits.ToDisplayTypeName(field.DataType, (int)geom.GeometryType);
            }

            return ReservedTraits.ToDisplayTypeName(field.DataType, field.DataValueType);
        }
    }
}
