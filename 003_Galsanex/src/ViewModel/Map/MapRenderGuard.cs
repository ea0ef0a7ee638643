/*
 * Static checks that decide whether map positions and accuracy circles are fit to draw.
 */
using System;
using GARRINIX.Geometry; using Galsanex.Data;

namespace Galsanex.ViewModel.Map;

public static class MapRenderGuard
{
    /// <summary>
    /// Largest accuracy circle radius that will be drawn, in meters.
    /// </summary>
    public const double MaxAccuracyCircleRadiusMeters = 100_000;

    public static bool HasFiniteCoordinates(Point2D point)
        => point != null && double.IsFinite(point.X) && double.IsFinite(point.Y);

    /// <summary>
    /// Latitude must be finite and within ±90; longitude is only checked for being finite.
    /// </summary>
    public static bool IsValidLatLng(double latitude, double longitude)
        => double.IsFinite(latitude) && double.IsFinite(longitude)
           && Math.Abs(latitude) <= 90;

    /// <summary>
    /// Returns the error only if it is above zero, finite and no more than the cap. For example, 25
    /// gives 25, while null, 0, infinity and 150000 give null.
    /// </summary>
    public static double? GetAccuracyCircleRadius(double? estimatedHorizontalError)
        => estimatedHorizontalError is > 0 and var value && double.IsFinite(value) && value <= MaxAccuracyCircleRadiusMeters
            ? value
            : null;
}
