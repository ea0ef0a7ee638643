using System.Collections.Generic;
using GARRINIX.CoordinateSystems;
using GARRINIX.Geometry;
using Galsanex.Data;
using Galsanex.Model;
using Galsanex.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Galsanex.Tests.Core.UserAccessServiceTests;

namespace Galsanex.Tests.Data;

/// <summary>
/// The map's measuring tools take lengths and areas from GeometryMeasurements, which measures in
/// metres in the UTM zone of the geometry's first point.
/// </summary>
public class GeometryMeasurementsTests
{
    private static GeometryMeasurements Create() =>
        new(new SpatialReferenceDirectory(Fake<ICoordinateSystemsCache>.Create(), new MicrosoftLoggerAdapter(NullLogger.Instance)),
            Fake<IAppSettings>.Create(), Fake<IProjectManager>.Create(), NullLoggerFactory.Instance);

    [Fact]
    public void Lengths_and_areas_are_in_metres_in_the_utm_zone_of_the_first_point()
    {
        using var measurements = Create();
        // 0.01 degrees north along the central meridian of zone 33 at 41.25 N: about 1110.6 m of
        // meridian, times the 0.9996 scale of the zone's centre.
        var north = new Line2D(new[] { new Point2D(15, 41.25), new Point2D(15, 41.26) });
        // 0.01 degrees each way: about 1110.6 m north by 837 m east (cos 41.25 of 1113.2 m).
        var square = new Polygon2D(new List<Point2D> { new(15, 41.25), new(15.01, 41.25), new(15.01, 41.26), new(15, 41.26), new(15, 41.25) });

        Assert.InRange(measurements.GetLength(north)!.Value.Meters, 1109.5, 1110.5);
        Assert.InRange(measurements.GetArea(square)!.Value.SquareMeters, 0.995 * 1110.2 * 836.8, 1.005 * 1110.2 * 836.8);
        Assert.Null(measurements.GetLength(new Line2D(new Point2D[0])));
    }
}
