using GARRINIX.Geometry; using Galsanex.Data;
using MapControl;
using Galsanex.Services;

namespace Galsanex.Wpf.Views.MapViews;

/// <summary>
/// Helpers for turning app points into MapControl locations.
/// </summary>
public static class Point2DExtensions
{
    /// <summary>
    /// Location takes latitude then longitude, so Y goes first and X second. A null point gives a
    /// null location.
    /// </summary>
    public static Location? ToLocation(this Point2D point)
    {
        if (point == null) return null;
        return new Location(point.Y, point.X);
    }

    /// <summary>
    /// Converts the point to a location, reprojecting it to WGS84 first when a projector is given.
    /// </summary>
    public static Location? ToLocation(this Point2D point, IMapCoordinateProjector? projector)
    {
        if (point == null) return null;
        // Without a projector the point is taken to be in WGS84 already.
        var p = projector != null ? projector.ToWgs84(point) : point;
        return new Location(p.Y, p.X);
    }
}
