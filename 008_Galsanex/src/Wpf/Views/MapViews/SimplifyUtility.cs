using MapControl;
using NetTopologySuite.Geometries;
using NetTopologySuite.Simplify;
using Location = MapControl.Location;

namespace Galsanex.Wpf.Views.MapViews;

/// <summary>
/// Thins the vertices of a drawn line or ring for the current zoom (tolerance in degrees).
/// </summary>
public static class SimplifyUtility
{
    private static readonly GeometryFactory Factory = new();

    /// <summary>
    /// With preserveTopology the line keeps its shape (it does not cross itself or collapse), as the
    /// closer zoom levels need; otherwise plain Douglas-Peucker. Fewer than three points are kept as they are.
    /// </summary>
    public static List<Location> Simplify(IEnumerable<Location> locations, double tolerance, bool preserveTopology)
    {
        var points = locations.ToList();
        if (points.Count < 3)
        {
            return points;
        }

        var line = Factory.CreateLineString(points.Select(l => new Coordinate(l.Longitude, l.Latitude)).ToArray());
        var simplified = preserveTopology
            ? TopologyPreservingSimplifier.Simplify(line, tolerance)
            : DouglasPeuckerSimplifier.Simplify(line, tolerance);
        return simplified.Coordinates.Select(c => new Location(c.Y, c.X)).ToList();
    }
}
