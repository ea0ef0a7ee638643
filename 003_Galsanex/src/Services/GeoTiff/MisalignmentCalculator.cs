using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry;
using Galsanex.Diagnostics.Contracts;

namespace Galsanex.Services.GeoTiff;

/// <summary>
/// Calculates the maximum misalignment (in meters) between source CRS corner points
/// and their exact WGS84 reverse-projections.
/// </summary>
public static class MisalignmentCalculator
{
    /// <summary>
    /// Default threshold (in meters) below which reprojection can be skipped.
    /// </summary>
    public const double DefaultThresholdMeters = 1.0;

    /// <summary>
    /// Calculates the maximum misalignment in meters between source CRS corners and
    /// their WGS84 reverse-projections.
    /// </summary>
    /// <param name="sourceBounds">The source CRS corner bounds.</param>
    /// <param name="wgs84West">WGS84 bounding box west longitude.</param>
    /// <param name="wgs84South">WGS84 bounding box south latitude.</param>
    /// <param name="wgs84East">WGS84 bounding box east longitude.</param>
    /// <param name="wgs84North">WGS84 bounding box north latitude.</param>
    /// <param name="spatialReferenceDirectory">Directory of coordinate systems.</param>
    /// <param name="sourceEpsgCode">EPSG code of the source CRS (0 = unknown).</param>
    /// <returns>Maximum distance in meters across all corners. Returns 0 when exact (WGS84).</returns>
    public static async Task<double> CalculateMaxMisalignmentMetersAsync(
        SourceCrsBounds sourceBounds,
        double wgs84West,
        double wgs84South,
        double wgs84East,
        double wgs84North,
        int sourceEpsgCode,
        ISpatialReferenceDirectory spatialReferenceDirectory)
    {
        // Source already in WGS84 means the box is the exact corners, so no transformer is built.
        if (sourceEpsgCode == SpatialReferenceDirectory.Wgs84Srid)
        {
            return 0.0;
        }

        var transformer = await ReprojectionCoordinateTransformer.CreateAsync(sourceEpsgCode, spatialReferenceDirectory);

        // The SW, NW, NE, SE order of wgs84BoxCorners below assumes GetCorners returns corners in
        // that same order.
        var sourceCorners = sourceBounds.GetCorners();
        var wgs84Corners = new (double Longitude, double Latitude)[4];

        for (var i = 0; i < 4; i++)
        {
            wgs84Corners[i] = transformer.ToWgs84(sourceCorners[i].Item1, sourceCorners[i].Item2);
        }

        var wgs84BoxCorners = new[]
        {
            (wgs84West, wgs84South), // SW: (west, south)
            (wgs84West, wgs84North), // NW: (west, north)
            (wgs84East, wgs84North), // NE: (east, north)
            (wgs84East, wgs84South), // SE: (east, south)
        };

        var maxMisalignmentMeters = 0.0;

        for (var i = 0; i < 4; i++)
        {
            var exact = new Point2D(wgs84BoxCorners[i].Item1, wgs84BoxCorners[i].Item2);
            var projected = new Point2D(wgs84Corners[i].Longitude, wgs84Corners[i].Latitude);

            // The largest corner error is returned, so one bad corner is enough to exceed the
            // threshold.
            var distanceMeters = GeoMath.GetDistance(exact, projected).Meters;
            maxMisalignmentMeters = Math.Max(maxMisalignmentMeters, distanceMeters);
        }

        return maxMisalignmentMeters;
    }

    /// <summary>
    /// Returns true if the source is already WGS84,
    /// OR if the projected bounds are within the specified threshold of the exact
    /// WGS84 reverse-projections of the source corners.
    /// </summary>
    /// <param name="metadata">The GeoTIFF metadata containing both source and WGS84 bounds.</param>
    /// <param name="spatialReferenceDirectory">Directory of coordinate systems.</param>
    /// <param name="thresholdMeters">Maximum allowable misalignment in meters (default: 1 meter).</param>
    public static async Task<bool> ShouldSkipReprojectionAsync(
        GeoImageMetaData metadata,
        ISpatialReferenceDirectory spatialReferenceDirectory,
        double thresholdMeters = DefaultThresholdMeters)
    {
        if (metadata.SourceEpsgCode == SpatialReferenceDirectory.Wgs84Srid)
        {
            return true;
        }

        // Without source bounds misalignment cannot be measured, so the image is reprojected.
        if (metadata.SourceBounds is null)
        {
            return false;
        }

        try
        {
            var maxMisalignment = await CalculateMaxMisalignmentMetersAsync(
                metadata.SourceBounds.Value,
                metadata.BoundingBox.West,
                metadata.BoundingBox.South,
                metadata.BoundingBox.East,
                metadata.BoundingBox.North,
                metadata.SourceEpsgCode,
                spatialReferenceDirectory);

            // The threshold is inclusive: a maximum of exactly 1.0 m with the default still skips
            // reprojection.
            return maxMisalignment <= thresholdMeters;
        }
        catch
        {
            // Any failure, including transformer creation, reprojects rather than skipping on an
            // unverified result.
            return false;
        }
    }
}
