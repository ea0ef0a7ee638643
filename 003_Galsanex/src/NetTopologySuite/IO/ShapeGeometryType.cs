/*
 * Shape geometry type codes with explicit values. They are declared out of numeric order, and the
 * hex comments restate the decimal values. Casting an unlisted integer, such as 2, gives a value
 * with no member name.
 */
namespace NetTopologySuite.IO
{
    public enum ShapeGeometryType
    {
        NullShape = 0,
        Point = 1,
        LineString = 3,
        Polygon = 5,
        MultiPoint = 8,
        PointZM = 11, // 0x0000000B
        LineStringZM = 13, // 0x0000000D
        PolygonZM = 15, // 0x0000000F
        MultiPointZM = 18, // 0x00000012
        PointM = 21, // 0x00000015
        LineStringM = 23, // 0x00000017
        PolygonM = 25, // 0x00000019
        MultiPointM = 28, // 0x0000001C
        MultiPatch = 31, // 0x0000001F
        PointZ = 9,
        LineStringZ = 10, // 0x0000000A
        PolygonZ = 19, // 0x00000013
        MultiPointZ = 20, // 0x00000014
    }
}
