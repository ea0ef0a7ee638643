/*
 * Checks how heights are exported for each vertical datum. GetElevationForVerticalDatum adds a
 * GnssPosition's geoid height only for Ellipsoid. ToGeoJsonWithVerticalDatum raises the stored
 * GeoJSON's Z by the geoid height in its GNSS metadata, and returns the stored text unchanged for
 * the geoid datum or when there is no metadata.
 */
using DorneBex.DataSync.Template;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Storage.Model.TraitData;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Newtonsoft.Json;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Xunit;

namespace Galsanex.Tests.Data;

/// <summary>
/// Heights are stored as sea level altitudes; exports in an ellipsoidal datum add the geoid height
/// the position was measured with (CSV, DXF, KML and shapefile read the point, GeoJSON the stored value).
/// </summary>
public class VerticalDatumExportTests
{
    [Fact]
    public void A_point_height_gains_its_geoid_height_only_in_an_ellipsoidal_datum()
    {
        // 80 m above the geoid plus a geoid height of 25.3 m gives 105.3 m on the ellipsoid. The
        // check compares to six decimals because the sum is not exact in binary.
        var measured = new GnssPosition(41.25, 12.5, 80) { GeoidHeight = 25.3 };

        Assert.Equal(105.3, measured.GetElevationForVerticalDatum(VerticalDatum.Ellipsoid), 6);
        Assert.Equal(80, measured.GetElevationForVerticalDatum(VerticalDatum.GeoidModel));
        // A Point3D carries no geoid height, so its height is kept; a Point2D has no height at all
        // and gives NaN.
        Assert.Equal(80, new Point3D(12.5, 41.25, 80).GetElevationForVerticalDatum(VerticalDatum.Ellipsoid));
        Assert.True(double.IsNaN(new Point2D(12.5, 41.25).GetElevationForVerticalDatum(VerticalDatum.Legacy)));
    }

    [Fact]
    public void Exported_geojson_carries_ellipsoidal_heights_from_the_gnss_metadata_and_stored_heights_otherwise()
    {
        const string stored = "{\"type\":\"Point\",\"coordinates\":[12.5,41.25,80.0]}";
        var value = new GeospatialValue(stored, JsonConvert.SerializeObject(new GnssPosition(41.25, 12.5, 80) { GeoidHeight = 25, FixType = FixType.ThreeDimensional }));
        var reader = new GeoJsonReader(GeometryFactory.Default, new JsonSerializerSettings(), 3);

        var ellipsoidal = (Point)reader.Read<Geometry>(value.ToGeoJsonWithVerticalDatum(VerticalDatum.Ellipsoid));

        Assert.Equal((12.5, 41.25, 105.0), (ellipsoidal.X, ellipsoidal.Y, ellipsoidal.Z));
        Assert.Equal(stored, value.ToGeoJsonWithVerticalDatum(VerticalDatum.GeoidModel));
        Assert.Equal(stored, new GeospatialValue(stored, null).ToGeoJsonWithVerticalDatum(VerticalDatum.Ellipsoid));
    }
}
