/*
 * Converts a stored geospatial trait value into a NetTopologySuite geometry for report export.
 * Stored GeoJSON is read as-is when the template displays latitude/longitude and the vertical
 * datum is not NAVD88. Otherwise the stored shape is deserialized, and each point's X/Y is passed
 * through the generator's transform and rebuilt as an NTS coordinate. Elevation is kept only for
 * 3D points whose Z is not NaN. It is adjusted to the project's vertical datum and converted to
 * feet for imperial projects. Unsupported shape types return null and are logged.
 */
using System.Linq;
using Galsanex.Model;
using DorneBex.Core.Units;
using Galsanex.ViewModel.Map; using Galsanex.Services;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Gis; using Galsanex.ViewModel;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace Galsanex.Data.Export;

public static class ReportGeometryConverter
{
    public static async Task<Geometry?> BuildGeometryAsync(
        GeoSpatialTraitData geoSpatialTraitData,
        IReportDataGenerator generator,
        GeometryFactory geometryFactory,
        GeoJsonReader geoJsonReader,
        ILogger logger)
    {
        Geometry? result = null;

        // The unit system and datum are read once, so every coordinate built in this call uses the
        // same settings.
        var projectedUnitSystem = await generator.GetProjectedUnitSystem();
        var isProjectedInImperialUnits = projectedUnitSystem == UnitSystem.Imperial;
        var verticalDatum = generator.ProjectVerticalDatum;

        // X/Y come from the generator's transform, and Z is taken from the point's elevation for
        // the project datum.
        async Task<Coordinate> BuildCoordinate(Point2D point)
        {
            var (x, y) = await generator.Transform(point.X, point.Y);

            if (point is Point3D point3d && !double.IsNaN(point3d.Z))
            {
                var z = point.GetElevationForVerticalDatum(verticalDatum);
                // The stored elevation is converted from meters, so 10 m becomes about 32.8 ft for
                // imperial projects.
                z = isProjectedInImperialUnits ? UnitConverter.ConvertValue(z, Unit.Meter, Unit.Feet) : z;
                return new CoordinateZ(x, y, z);
            }

            // 2D points and 3D points with a NaN Z both yield a coordinate without Z.
            return new Coordinate(x, y);
        }

        if (!string.IsNullOrEmpty(geoSpatialTraitData.GeoValue?.GeoJson) &&
            generator.Template.CoordinateSystem.DisplayCoordinateSystem == CoordinateSystemType.LatitudeLongitude &&
            verticalDatum != VerticalDatum.NAVD88)
        {
            // This path skips the generator's transform and the elevation handling in
            // BuildCoordinate.
            result = geoJsonReader.Read<Geometry>(geoSpatialTraitData.GeoValue.GeoJson);
        }
        else
        {
            var factory = geometryFactory;
            var geometry = geoSpatialTraitData.GeoValue.DeserializeGeometry();

            // More specific point types come before Point2D, because GnssPosition and Point3D are
            // both handled as Point2D elsewhere. For polygons, only the first ring is converted.
            // Points are transformed in sequence order.
            result = geometry switch
            {
                Line2D line => factory.CreateLineString(await line.Points.ToAsyncEnumerable().Select(async (Point2D point, CancellationToken _) => await BuildCoordinate(point)).ToArrayAsync()),
                Line3D line => factory.CreateLineString(await line.Points.ToAsyncEnumerable().Select(async (Point2D point, CancellationToken _) => await BuildCoordinate(point)).ToArrayAsync()),
                GnssPosition position => factory.CreatePoint(await BuildCoordinate(position)),
                Point3D point => factory.CreatePoint(await BuildCoordinate(point)),
                Point2D point => factory.CreatePoint(await BuildCoordinate(point)),
                Polygon2D polygon => factory.CreatePolygon(await polygon.Rings[0].ToAsyncEnumerable().Select(async (Point2D point, CancellationToken _) => await BuildCoordinate(point)).ToArrayAsync()),
                Polygon3D polygon => factory.CreatePolygon(await polygon.Rings[0].ToAsyncEnumerable().Select(async (Point2D point, CancellationToken _) => await BuildCoordinate(point)).ToArrayAsync()),
                Polyline2D polyline => factory.CreateLineString(await polyline.Points.ToAsyncEnumerable().Select(async (Point2D point, CancellationToken _) => await BuildCoordinate(point)).ToArrayAsync()),
                Polyline3D polyline => factory.CreateLineString(await polyline.Points.ToAsyncEnumerable().Select(async (Point2D point, CancellationToken _) => await BuildCoordinate(point)).ToArrayAsync()),
                _ => default!
            };

            // This logs only when a shape was deserialized but matched no arm, so a null shape
            // returns null without logging.
            if (geometry != null && result == default)
            {
                logger.LogError($"Unconvertable shape geometry type {geometry?.GetType().Name}");
            }
        }

        return result;
    }
}
