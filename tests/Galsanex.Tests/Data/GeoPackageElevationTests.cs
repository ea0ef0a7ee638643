using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Tests.Gnss;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Xunit;

namespace Galsanex.Tests.Data;

/// <summary>
/// A location value with elevation as it is written into a GeoPackage geometry blob.
/// </summary>
public class GeoPackageElevationTests
{
    [Fact]
    public void A_point_with_elevation_keeps_its_height_and_the_WGS84_srs_in_the_geopackage_blob()
    {
        var location = new Trait("Location", DataType.GeoSpatial, (int)GeoSpatialValueTypes.Point);
        var value = new GeospatialValue("{\"type\":\"Point\",\"coordinates\":[12.5,41.25,100.5]}", null, 12.5, 41.25, 12.5, 41.25);

        Assert.True(new GeospatialDataConverter(null!, new TestLogger()).TryConvertToWkb(new GeoSpatialTraitData(location, value), out var blob));

        // Header: magic, version, flags, SRS id, then the envelope the flags name; the WKB follows.
        var envelopeDoubles = ((blob![3] >> 1) & 7) switch { 1 => 4, 2 or 3 => 6, 4 => 8, _ => 0 };
        var point = (Point)new WKBReader().Read(blob[(8 + 8 * envelopeDoubles)..]);
        Assert.Equal(4326, System.BitConverter.ToInt32(blob, 4));
        Assert.Equal((12.5, 41.25, 100.5), (point.X, point.Y, point.Z));
    }
}
