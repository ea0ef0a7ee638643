using DorneBex.Gis.Geometry; using GARRINIX.Geometry;
using Galsanex.ViewModel.Map;
using Mapbox.Vector.Tile;

namespace Galsanex.Map
{
    /// <summary>
    /// Converts vector tile geometry (tile space, 0 to the layer extent, y down) to geographic
    /// coordinates (X longitude, Y latitude) in the web mercator tiling, and hit-tests it in tile space.
    /// </summary>
    public static class VectorTileGeoUtilities
    {
        /// <summary>
        /// One geographic point per tile coordinate of the ring.
        /// </summary>
        public static List<Point2D> ConvertTileRingToGeographic(TileCoordinates tile, ArraySegment<Coordinate> ring, double extent)
        {
            return ring.Select(coordinate => ToGeographic(tile, coordinate, extent)).ToList();
        }

        /// <summary>
        /// A point from the first coordinate, a line from the first line, a polygon from the first
        /// ring (its outer ring); null for an unknown type or an empty geometry.
        /// </summary>
        public static IGeometry? TileFeatureToGeography(TileCoordinates tile, List<ArraySegment<Coordinate>> geometry, Tile.GeomType geometryType, double extent)
        {
            if (geometry.Count == 0 || geometry[0].Count == 0)
            {
                return null;
            }

            var points = ConvertTileRingToGeographic(tile, geometry[0], extent);
            return geometryType switch
            {
                Tile.GeomType.Point => points[0],
                Tile.GeomType.Linestring => new Line2D(points),
                Tile.GeomType.Polygon => new Polygon2D(points),
                _ => null,
            };
        }

        /// <summary>
        /// Points and lines are hit within <paramref name="tolerance"/> (tile units) of a vertex or
        /// segment; polygons also when the coordinate lies inside (even-odd over all rings, so holes
        /// are outside).
        /// </summary>
        public static bool CoordinateInFeature(Coordinate coordinate, VectorTileFeature feature, double tolerance)
        {
            switch (feature.GeometryType)
            {
                case Tile.GeomType.Point:
                    return feature.Geometry.SelectMany(part => part).Any(point => Distance(coordinate, point, point) <= tolerance);
                case Tile.GeomType.Linestring:
                    return feature.Geometry.Any(line => IsNearPath(coordinate, line, tolerance));
                case Tile.GeomType.Polygon:
                    var inside = false;
                    foreach (var ring in feature.Geometry)
                    {
                        if (IsNearPath(coordinate, ring, tolerance))
                        {
                            return true;
                        }

                        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                        {
                            Coordinate a = ring[i], b = ring[j];
                            if ((a.Y > coordinate.Y) != (b.Y > coordinate.Y)
                                && coordinate.X < (double)(b.X - a.X) * (coordinate.Y - a.Y) / (b.Y - a.Y) + a.X)
                            {
                                inside = !inside;
                            }
                        }
                    }

                    return inside;
                default:
                    return false;
            }
        }

        private static Point2D ToGeographic(TileCoordinates tile, Coordinate coordinate, double extent)
        {
            double tiles = Math.Pow(2, tile.Z);
            double x = (tile.X + coordinate.X / extent) / tiles;
            double y = (tile.Y + coordinate.Y / extent) / tiles;
            double longitude = x * 360.0 - 180.0;
            double latitude = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y))) * 180.0 / Math.PI;
            return new Point2D(longitude, latitude);
        }

        private static bool IsNearPath(Coordinate coordinate, ArraySegment<Coordinate> path, double tolerance)
        {
            if (path.Count == 1)
            {
                return Distance(coordinate, path[0], path[0]) <= tolerance;
            }

            for (int i = 1; i < path.Count; i++)
            {
                if (Distance(coordinate, path[i - 1], path[i]) <= tolerance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Distance from the coordinate to the segment a-b (to the point when a equals b).
        /// </summary>
        private static double Distance(Coordinate coordinate, Coordinate a, Coordinate b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double lengthSquared = dx * dx + dy * dy;
            double t = lengthSquared == 0 ? 0 : Math.Clamp(((coordinate.X - a.X) * dx + (coordinate.Y - a.Y) * dy) / lengthSquared, 0, 1);
            double px = a.X + t * dx - coordinate.X, py = a.Y + t * dy - coordinate.Y;
            return Math.Sqrt(px * px + py * py);
        }
    }
}
