using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using NetTopologySuite.Geometries;

namespace Galsanex.Data.Import;

/// <summary>
/// Axis-aligned bounding box in coordinate space.
/// </summary>
/// <param name="MinX">Minimum X (left)</param>
/// <param name="MinY">Minimum Y (bottom)</param>
/// <param name="MaxX">Maximum X (right)</param>
/// <param name="MaxY">Maximum Y (top)</param>
public readonly record struct CoordinateExtent(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>
    /// Width in degrees (or underlying units if not lat/long)
    /// </summary>
    public double WidthDegrees => MaxX - MinX;

    /// <summary>
    /// Height in degrees (or underlying units if not lat/long)
    /// </summary>
    public double HeightDegrees => MaxY - MinY;

    /// <summary>
    /// True when the coordinate space is in range of valid WGS84 lat/long, otherwise expected to be projected meters
    /// </summary>
    public bool WithinLatLong => MinX >= -180 && MaxX <= 180 && MinY >= -90 && MaxY <= 90;
}

/// <summary>
/// Immutable facade over normalized import preview data.
/// </summary>
/// <param name="Geometries">Geometries to render</param>
/// <param name="IsOutline">Whether the data is an outline rather than geometry</param>
/// <param name="FeatureCount">Number of features being previewed</param>
/// <param name="RawExtent">Bounding box in coordinate space, if any data was read. Null when empty.</param>
/// <param name="GeometryErrorCount">Number of geometries that failed to parse. Zero when none.</param>
public sealed record ImportPreviewData(IReadOnlyList<IGeometry> Geometries,
                                       bool IsOutline,
                                       int FeatureCount,
                                       CoordinateExtent? RawExtent = null,
                                       int GeometryErrorCount = 0)
{
    /// <summary>
    /// Empty preview data facade
    /// </summary>
    public static ImportPreviewData Empty { get; } = new ImportPreviewData(Array.Empty<IGeometry>(), false, 0);

    /// <summary>
    /// True when there is geometry or raw coordinate data to render.
    /// </summary>
    public bool HasGeometry => Geometries.Count > 0 || RawExtent is { HeightDegrees: > 0 };
}

/// <summary>
/// Intermediate raw preview geometry.
/// </summary>
public sealed class RawPreviewGeometry
{
    /// <summary>
    /// Shared default instance with no geometries or hull points, zero feature and error counts,
    /// IsOutline false and a null RawExtent. It can be shared because every property is init-only.
    /// </summary>
    public static RawPreviewGeometry Empty { get; } = new RawPreviewGeometry();

    /// <summary>
    /// Parsed raw geometries. Empty when parsing failed or nothing valid was read.
    /// </summary>
    public IReadOnlyList<Geometry> RawGeometries { get; init; } = Array.Empty<Geometry>();

    /// <summary>
    /// Hull coordinates used to draw a polygon outline when <see cref="IsOutline"/> is true.
    /// </summary>
    public IReadOnlyList<Coordinate> RawHullCoordinates { get; init; } = Array.Empty<Coordinate>();

    /// <summary>
    /// Whether the input was treated as an outline rather than geometry features.
    /// </summary>
    public bool IsOutline { get; init; }

    /// <summary>
    /// Number of features in the raw input.
    /// </summary>
    public int FeatureCount { get; init; }

    /// <summary>
    /// Bounding box in coordinate space. Null for empty input.
    /// </summary>
    public CoordinateExtent? RawExtent { get; init; }

    /// <summary>
    /// Number of geometries that could not be parsed. Zero when all were read cleanly.
    /// </summary>
    public int GeometryErrorCount { get; init; }
}
