using GARRINIX.Geometry;
namespace Galsanex.ViewModel.Map.Measuring;


/// <summary>
/// Geometry-only helpers that derive measurable point sequences and node labels from geometries.
/// </summary>
public static class MeasureGeometry
{
    /// <summary>
    /// The measurable XY arrangement a geometry presents: an open or closed (ring-derived) sequence of points.
    /// </summary>
    public static IReadOnlyList<Point2D> Outline(IGeometry geometry, out bool closed)
    {
        // Each case copies the points into a new list, so callers can hold the result without it
        // following later edits to the geometry.
        switch ( geometry )
        {
            case Line2D line:
                closed = false;
                return line.Points.Cast<Point2D>().ToList();
            case Polyline2D polyline:
                closed = false;
                return polyline.Points.Cast<Point2D>().ToList();
            case Line3D line:
                closed = false;
                return line.Points.Cast<Point2D>().ToList();
            case Polyline3D polyline:
                closed = false;
                return polyline.Points.Cast<Point2D>().ToList();
            case Polygon2D polygon:
                closed = true;
                // Only the first ring counts, so the holes of a polygon never appear in the
                // outline; a polygon without rings yields an empty closed outline.
                return polygon.Rings.Count > 0 ? polygon.Rings[0].Cast<Point2D>().ToList() : new List<Point2D>();
            case Polygon3D polygon:
                closed = true;
                return polygon.Rings.Count > 0 ? polygon.Rings[0].Cast<Point2D>().ToList() : new List<Point2D>();
            // Geometries that are not one of the listed kinds give an empty, open outline, so
            // Nodes yields nothing for them.
            default:
                closed = false;
                return Array.Empty<Point2D>();
        }
    }

    /// <summary>
    /// Labels each node of a geometry: the point itself for a point, otherwise each outline point numbered from 1,
    /// labelled "vertex" for closed outlines and "node" for open ones.
    /// </summary>
    public static IEnumerable<(Point2D Point, string Label)> Nodes(IGeometry geometry, string name)
    {
        // A point has no outline, so it is labelled with the name alone and no number.
        if ( geometry is Point2D point )
        {
            yield return (point, name);
            yield break;
        }
        var outline = Outline(geometry, out var isClosed);
        var noun = isClosed ? "vertex" : "node";
        // Numbering starts at 1, so the third point of a closed outline named "A" becomes "A ·
        // vertex 3".
        for ( var i = 0; i < outline.Count; i++ )
            yield return (outline[i], $"{name} · {noun} {i + 1}");
    }
}

/// <summary>One captured node: its position and an optional snap label.</summary>
public sealed record MeasurePoint(Point2D Location, string? SnapLabel = null);

/// <summary>
/// The derived measurement for a point set: the tool, whether anything was derived, and the formatted quantities.
/// </summary>
public sealed record MeasureResult
{
    /// <summary>A result with nothing derived for the given tool.</summary>
    public static MeasureResult Empty(MeasureTool tool) => new() { Tool = tool };

    /// <summary>
    /// Required so even an empty result states which tool it belongs to.
    /// </summary>
    public required MeasureTool Tool { get; init; }

    /// <summary>True when nothing valid could be derived.</summary>
    public bool IsEmpty { get; init; } = true;

    /// <summary>The primary number as pre-formatted display text. Empty when <see cref="IsEmpty"/>.</summary>
    public string Headline { get; init; } = string.Empty;

    /// <summary>The quantity the headline carries.</summary>
    public MeasureQuantity HeadlineQuantity { get; init; }

    /// <summary>The bearing value, if any.</summary>
    public QuadrantBearing? Bearing { get; init; }

    /// <summary>The bearing as display text.</summary>
    public string BearingDisplay { get; init; } = string.Empty;

    /// <summary>The detail rows; empty when <see cref="IsEmpty"/>.</summary>
    public IReadOnlyList<MeasureRow> Rows { get; init; } = Array.Empty<MeasureRow>();

    /// <summary>Per-segment lengths as display text.</summary>
    public IReadOnlyList<string> SegmentLengths { get; init; } = Array.Empty<string>();
}

/// <summary>
/// One measurement row: a typed <see cref="MeasureQuantity"/> and its display value.
/// </summary>
public sealed record MeasureRow(MeasureQuantity Quantity, string Value);
