/*
 * Extension helpers that turn a MapControl bounding box into corner and center points, taking x
 * from the longitude edges and y from the latitude edges, and that count the tiles a tile matrix
 * spans.
 */
using System;
using MapControl;
using System.Windows;

namespace Galsanex.Wpf.OfflineLayers
{
    using BoundingBox = MapControl.BoundingBox;
    public static class BoundingBoxExtension
    {
        public static Point GetCenter(this BoundingBox boundingBox)
        {
            // A null box yields the default point (0, 0) instead of throwing; West 10, East 20,
            // South 40, North 50 gives (15, 45).
            if (boundingBox == null)
            {
                return default;
            }

            double x = (boundingBox.East + boundingBox.West) / 2;
            double y = (boundingBox.North + boundingBox.South) / 2;
            return new Point(x, y);
        }

        public static int GetTileCount(this TileMatrix grid)
        {
            // Each span is floored at 1, so a degenerate grid still counts one tile; a grid with
            // XMax - XMin = 3 and YMax - YMin = 0 gives 4.
            return Math.Max(1, grid.XMax - grid.XMin + 1) * 
                Math.Max(1, grid.YMax - grid.YMin + 1);
        }

        public static Point GetTopLeft(this BoundingBox boundingBox)
        {
            return new Point(boundingBox.West, boundingBox.North);
        }

        public static Point GetBottomRight(this BoundingBox boundingBox)
        {
            return new Point(boundingBox.East, boundingBox.South);
        }
    }
}
