/*
 * Checks the text forms of QuadrantBearing, and the node labels and outline that MeasureGeometry
 * gives for points, lines and polygons. A bearing is built with FromAzimuth and then shown through
 * Display or Format with each MeasureBearingFormat. Every test runs under invariant culture, and
 * Dispose restores the saved culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GARRINIX.Geometry;
using Galsanex.ViewModel.Map.Measuring;
using Xunit;

namespace Galsanex.Tests.ViewModels;

public class MeasuringTests : System.IDisposable
{
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

    public MeasuringTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    public void Dispose() => CultureInfo.CurrentCulture = _culture;

    /// <summary>
    /// Azimuths outside 0 to 360 wrap around, so 370 reads as 010° and -90 as 270°. The azimuth
    /// form is padded to three digits, and due south shows as S 0° W.
    /// </summary>
    [Theory]
    [InlineData(45, "N 45° E", "045°")]
    [InlineData(135, "S 45° E", "135°")]
    [InlineData(225, "S 45° W", "225°")]
    [InlineData(300, "N 60° W", "300°")]
    [InlineData(370, "N 10° E", "010°")]
    [InlineData(-90, "N 90° W", "270°")]
    [InlineData(180, "S 0° W", "180°")]
    public void Bearing_IsShownByQuadrantAndAsAzimuth(double azimuth, string quadrant, string azimuthText)
    {
        QuadrantBearing bearing = QuadrantBearing.FromAzimuth(azimuth);

        Assert.Equal(quadrant, bearing.Display);
        Assert.Equal(quadrant, bearing.Format(MeasureBearingFormat.Quadrant));
        Assert.Equal(azimuthText, bearing.Format(MeasureBearingFormat.Azimuth));
    }

    [Fact]
    public void QuadrantDms_RoundsToWholeSecondsWithoutOverflowingMinutes()
    {

        Assert.Equal("N 12°30'00\" E", QuadrantBearing.FromAzimuth(12.5).Format(MeasureBearingFormat.QuadrantDms));
        // An azimuth of 180 minus 12.99999 lies 12.99999° east of south, which is 12°59'59.964".
        // That must round up to 13°00'00" rather than show 60 seconds.
        Assert.Equal("S 13°00'00\" E", QuadrantBearing.FromAzimuth(180 - 12.99999).Format(MeasureBearingFormat.QuadrantDms));
    }

    [Fact]
    public void Nodes_NumberVerticesOfAPolygonRingAndNodesOfALine()
    {
        var ring = new List<Point2D> { new(0, 0), new(1, 0), new(1, 1) };
        var line = new Line2D(new[] { new Point2D(5, 5), new Point2D(6, 6) });

        // Each listed point of the ring gets one vertex label, numbered from 1 after the given
        // prefix; a line's points are labelled as nodes, and a lone point gets just the prefix.
        Assert.Equal(new[] { "A · vertex 1", "A · vertex 2", "A · vertex 3" },
            MeasureGeometry.Nodes(new Polygon2D(ring), "A").Select(n => n.Label));
        Assert.Equal(new[] { "L · node 1", "L · node 2" },
            MeasureGeometry.Nodes(line, "L").Select(n => n.Label));
        Assert.Equal("P", Assert.Single(MeasureGeometry.Nodes(new Point2D(3, 4), "P")).Label);

        // Only the out flag is checked here: a polygon's outline is reported as closed.
        MeasureGeometry.Outline(new Polygon2D(ring), out bool closed);
        Assert.True(closed);
    }
}
