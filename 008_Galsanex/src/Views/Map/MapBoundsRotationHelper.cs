#nullable enable
using System;
using System.Linq;
using Xamarin.Forms.Maps;

namespace Galsanex.Views.Map;

/// <summary>
/// Works out a zoom level that fits bounds after rotating them about their centre.
/// </summary>
public static class MapBoundsRotationHelper
{
    private const int WorldDimensions = 256; // Base world dimension for Web Mercator
    private const int MaxZoom = 21;         // Maximum zoom level for clarity

    /// <summary>
    /// Calculates the optimal zoom level to fit rotated bounds, with a max cap to prevent extreme zoom.
    /// </summary>
    /// <param name="boundsCoordinates">Original bounds (NorthEast, SouthWest, Center)</param>
    /// <param name="angleDegrees">Rotation angle of bounds</param>
    /// <param name="width">Map view width</param>
    /// <param name="height">Map view height</param>
    /// <returns>Calculated zoom level, capped at MaxZoom</returns>
    public static double GetRotatedBoundsZoomLevel(
        BoundsCoordinateRepresentation boundsCoordinates, 
        double angleDegrees, 
        double width, 
        double height)
    {
        // Calculate rotated bounds corners
        var (rawNe, rawSw) = GetCornersForRotatedBounds(boundsCoordinates, angleDegrees);

        // Use the Mercator projection math with the rotated corners
        return GetBoundsZoomLevel(rawNe, rawSw, width, height);
    }

    /// <summary>
    /// Rotates all four corners and takes their lat/long extent. Using only NE and SW would miss
    /// the other two corners once rotated.
    /// </summary>
    private static (Position NorthEast, Position SouthWest) GetCornersForRotatedBounds(
        BoundsCoordinateRepresentation bounds, 
        double angleDegrees)
    {
        var center = bounds.Center;

        // Rotate all four corners
        var rotatedNe = RotatePoint(bounds.NorthEast, center, angleDegrees);
        var rotatedSw = RotatePoint(bounds.SouthWest, center, angleDegrees);
        var rotatedNw = RotatePoint(new Position(bounds.NorthEast.Latitude, bounds.SouthWest.Longitude), center, angleDegrees);
        var rotatedSe = RotatePoint(new Position(bounds.SouthWest.Latitude, bounds.NorthEast.Longitude), center, angleDegrees);

        var points = new[] { rotatedNe, rotatedSw, rotatedNw, rotatedSe };

        // Calculate new axis-aligned bounds
        var maxLat = points.Max(x => x.Latitude);
        var minLat = points.Min(x => x.Latitude);
        var maxLong = points.Max(x => x.Longitude);
        var minLong = points.Min(x => x.Longitude);

        return (
            NorthEast: new Position(maxLat, maxLong),
            SouthWest: new Position(minLat, minLong)
        );
    }

    private static double GetBoundsZoomLevel(
        Position ne, 
        Position sw, 
        double width, 
        double height)
    {
        // Convert latitudes to Mercator projection
        var latFraction = (LatitudeToRadians(ne.Latitude) - LatitudeToRadians(sw.Latitude)) / Math.PI;

        // Calculate longitude span
        var lngDiff = ne.Longitude - sw.Longitude;
        // A negative span means the bounds cross the antimeridian. For example, 170° to -170°
        // gives -340 + 360 = 20°, a fraction of 1/18.
        var lngFraction = (lngDiff < 0 ? lngDiff + 360 : lngDiff) / 360;

        // Calculate zoom levels for both dimensions
        var latZoom = CalculateZoom(height, WorldDimensions, latFraction);
        var lngZoom = CalculateZoom(width, WorldDimensions, lngFraction);

        // Take the smallest zoom level to ensure bounds fit both dimensions, with a cap
        return Math.Min(Math.Min(latZoom, lngZoom), MaxZoom);
    }

    private static double LatitudeToRadians(double latitude)
    {
        var sin = Math.Sin(latitude * Math.PI / 180);
        var result = Math.Log((1 + sin) / (1 - sin)) / 2;
        // Clamping keeps the poles finite, since sin = ±1 would make the log infinite.
        return Math.Max(Math.Min(result, Math.PI), -Math.PI) / 2;
    }

    private static double CalculateZoom(
        double mapPx, 
        double worldPx, 
        double fraction)
    {
        // Precise zoom calculation factoring in map view size and bounds fraction
        return Math.Log(mapPx / worldPx / fraction) / Math.Log(2);
    }
    
    private static Position RotatePoint(Position point, Position origin, double angleDegrees)
    {
        // Convert angle to radians
        var angleRad = -angleDegrees * (Math.PI / 180);
        var cosAngle = Math.Cos(angleRad);
        var sinAngle = Math.Sin(angleRad);

        // Translate point to origin
        var deltaX = point.Longitude - origin.Longitude;
        var deltaY = point.Latitude - origin.Latitude;

        // Rotate
        var rotatedX = cosAngle * deltaX - sinAngle * deltaY + origin.Longitude;
        var rotatedY = sinAngle * deltaX + cosAngle * deltaY + origin.Latitude;

        return new Position(rotatedY, rotatedX);
    }
}

public record BoundsCoordinateRepresentation(
    Position NorthEast,
    Position SouthWest,
    Position Center);
