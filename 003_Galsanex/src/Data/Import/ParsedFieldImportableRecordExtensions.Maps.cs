using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Data.Import
{
    internal static partial class ParsedFieldImportableRecordExtensions
    {
        /// <summary>
        /// Each text value names the linked record: a record of this import by its source id, or
        /// else a stored record by name or id. Values that match no record are left out.
        /// </summary>
        public static async Task<TraitDataBase?> ImportRelationshipData(this IParsedFieldImportableRecord record, ImportableField field, ImportedDataMap dataMap)
        {
            var targets = new List<Record>();
            await foreach (var value in record.GetString(field).ConfigureAwait(false))
            {
                if (string.IsNullOrEmpty(value.Value))
                {
                    continue;
                }

                var target = await dataMap.GetExistingRecord(value.Value).ConfigureAwait(false);
                if (target is not null)
                {
                    targets.Add(target.ToImmutableObject());
                }
            }

            return targets.Count == 0 ? null : new LinkTraitData(field.Trait, targets.ToArray());
        }

        /// <summary>
        /// Reads the geometries of the field into one geospatial value each, on the geo trait of
        /// the geometry type. A multi-part geometry, or more than one geometry, is flagged on the
        /// map so the import can warn that such geometry cannot be edited.
        /// </summary>
        public static async Task<TraitDataBase?> ImportGeoTraitData(this IParsedFieldImportableRecord record, ImportableField field,
            ImportedRecordTypeMap map, ImportMessageHelper messageHelper, LorroMex.Logging.ILogger logger)
        {
            var geometries = new List<ImportableGeometry>();
            await foreach (var geometry in record.GetGeometry(field.Name).ConfigureAwait(false))
            {
                if (geometry is null || string.IsNullOrEmpty(geometry.GeoJson))
                {
                    messageHelper.AddWarning($"A geometry of field {field.Name} could not be read");
                    continue;
                }

                geometries.Add(geometry);
            }

            if (geometries.Count == 0)
            {
                return null;
            }

            if (geometries.Count > 1 || geometries.Any(g => g.GeometryType == GeoSpatialValueTypes.MultiGeometry))
            {
                map.MultiGeometryDetected = true;
            }

            var geometryType = geometries.Select(g => g.GeometryType).Distinct().Count() == 1
                ? geometries[0].GeometryType
                : GeoSpatialValueTypes.MultiGeometry;
            var trait = await map.GetOrCreateGeoTrait(field, geometryType).ConfigureAwait(false);
            logger.Debug($"Importing {geometries.Count} {geometryType} geometry for field {field.Name}");

            var values = geometries.Select(g => g.Bounds is null
                    ? new GeospatialValue(g.GeoJson, null)
                    : new GeospatialValue(g.GeoJson, null, g.Bounds.West, g.Bounds.South, g.Bounds.East, g.Bounds.North))
                .ToArray();
            return new GeoSpatialTraitData(trait, null, null, values);
        }
    }
}
