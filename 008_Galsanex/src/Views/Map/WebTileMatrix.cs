/*
 * Describes a rectangular range of tile indices at one zoom level, and extends geographic bounding
 * boxes with corner and center points (x from East/West, y from North/South) and tile matrices
 * with a tile count.
 */
#nullable enable
using System;
using GARRINIX.Geometry;
using Galsanex;

namespace Galsanex.Views.Map;

public class TileMatrix
{
    public TileMatrix(int zoomLevel, int xMin, int yMin, int xMax, int yMax)
    {
        ZoomLevel = zoomLevel;
        XMin = xMin;
        YMin = yMin;
        XMax = xMax;
        YMax = yMax;
    }

    public int XMax { get; }

    public int XMin { get; }

    public int YMax { get; }

    public int YMin { get; }

    public int ZoomLevel { get; }
}

public static class TileBoundingBoxEtensions
{
    public static Point2D GetBottomRight(
        this Galsanex.ViewModel.Map.GeographicBoundingBox boundingBox)
    {
        // Bottom-right pairs East with South, mirroring GetTopLeft's West with North.
        return new Point2D(boundingBox.East, boundingBox.South);
    }

    public static Point2D? GetCenter(
        this Galsanex.ViewModel.Map.GeographicBoundingBox? boundingBox)
    {
        // A null box yields a null center instead of throwing.
        if (boundingBox == null)
            return null;

        // The center is the plain average of opposite edges, so West 10 and East 30 give x 20.
        var x = (boundingBox.East + boundingBox.West) / 2;
        var y = (boundingBox.North + boundingBox.South) / 2;
        return new Point2D(x, y);
    }

    /// <summary>
    /// Each span is clamped to at least 1, so a zero-width range still counts. For x 3..7 and y
    /// 2..2 the count is 5 × 1 = 5.
    /// </summary>
    public static int GetTileCount(
        this TileMatrix grid)
    {
        return Math.Max(1, grid.XMax - grid.XMin + 1) *
               Math.Max(1, grid.YMax - grid.YMin + 1);
    }

    public static Point2D GetTopLeft(
        this Galsanex.ViewModel.Map.GeographicBoundingBox boundingBox)
    {
        return new Point2D(boundingBox.West, boundingBox.North);
    }
}
