// Stand-in for NetTopologySuite.IO.ShapeFile: the shape type codes of the shapefile format.
namespace NetTopologySuite.IO
{
    public enum ShapeGeometryType
    {
        NullShape = 0,
        Point = 1,
        LineString = 3,
        Polygon = 5,
        MultiPoint = 8,
        PointZ = 9,
        LineStringZ = 10,
        PointZM = 11,
        LineStringZM = 13,
        PolygonZM = 15,
        MultiPointZM = 18,
        PolygonZ = 19,
        MultiPointZ = 20,
        PointM = 21,
        LineStringM = 23,
        PolygonM = 25,
        MultiPointM = 28,
        MultiPatch = 31,
    }
}
