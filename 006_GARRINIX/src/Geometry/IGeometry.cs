/*
 * Enums for coordinate dimensions and shape kinds, plus a geometry contract that reports its kind
 * and renders itself as text and as bytes.
 */
namespace GARRINIX.Geometry
{
    public enum GeometryDimension
    {
        Xy,
        Xyz,
        Xym,
        Xyzm
    }

    public enum GeometryType
    {
        Point2D,
        Point3D,
        Line2D,
        Line3D,
        Polygon2D,
        Polygon3D,
        MultiGeometry
    }

    public interface IGeometry
    {
        GeometryType GeometryType { get; }
        string ToWKt();
        byte[] ToWkb();
    }
}
