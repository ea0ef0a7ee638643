/*
 * Splits an oversized image into tiles of at most MaxTileSize pixels per side and maps each tile's
 * pixel rectangle linearly onto the image's geographic bounding box. RequiresTiling tells callers
 * whether splitting is needed. CalculateTiles then lazily yields one TileSpec per tile, row by row
 * from the top-left corner. Pixel rows grow downward while latitude grows northward, so row 0
 * touches the box's north edge.
 */
using System.Collections.Generic;
using DorneBex.DataSync.IO;
using Galsanex.ViewModel.Map; using Galsanex; using Galsanex.Services;

namespace Galsanex.Utils;

/// <summary>Pixel + geographic rect for one tile of a tiled image (north/south/east/west in lat/lon degrees).</summary>
public readonly record struct TileSpec(
    int SourceX, int SourceY,
    int Width, int Height,
    double North, double South, double East, double West);

public static class ImageTilingHelper
{
    public const int MaxTileSize = 1024;

    public static bool RequiresTiling(int width, int height)
        => width > MaxTileSize || height > MaxTileSize;

    /// <summary>
    /// Splits an image into <see cref="MaxTileSize"/>×<see cref="MaxTileSize"/> tiles
    /// (last row/column may be smaller) and computes the geographic bounds of each.
    /// </summary>
    public static IEnumerable<TileSpec> CalculateTiles(int imageWidth, int imageHeight, GeographicBoundingBox boundingBox)
    {
        // The column and row counts are rounded up, so a partial tile is still covered: a width of
        // 2500 gives Ceiling(2.44) = 3 columns, with the last one 452 pixels wide.
        var cols = (int)System.Math.Ceiling(imageWidth / (double)MaxTileSize);
        var rows = (int)System.Math.Ceiling(imageHeight / (double)MaxTileSize);

        var latRange = boundingBox.NorthEast.Y - boundingBox.SouthWest.Y;
        var lonRange = boundingBox.NorthEast.X - boundingBox.SouthWest.X;

        for (var row = 0; row < rows; row++)
        {
            for (var col = 0; col < cols; col++)
            {
                var srcX = col * MaxTileSize;
                var srcY = row * MaxTileSize;
                // Tiles in the last column or row are clipped to the image edge instead of
                // spilling past it.
                var w = System.Math.Min(MaxTileSize, imageWidth - srcX);
                var h = System.Math.Min(MaxTileSize, imageHeight - srcY);

                // Longitude is interpolated from the west edge by pixel x: a tile starting at x
                // 1024 of 2048 begins halfway across lonRange.
                var west  = boundingBox.SouthWest.X + lonRange * srcX     / imageWidth;
                var east  = boundingBox.SouthWest.X + lonRange * (srcX+w) / imageWidth;
                // Latitude is subtracted from the north edge because pixel y increases southward.
                var north = boundingBox.NorthEast.Y - latRange * srcY     / imageHeight;
                var south = boundingBox.NorthEast.Y - latRange * (srcY+h) / imageHeight;

                yield return new TileSpec(srcX, srcY, w, h, north, south, east, west);
            }
        }
    }
}
