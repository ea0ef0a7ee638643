namespace GARRINIX.Geometry
{
    public static class GeometryTypeExtensions
    {
        /// <summary>Whether the geometry type is a point (2D or 3D).</summary>
        public static bool IsPoint(this GeometryType geometryType) => geometryType is GeometryType.Point2D or GeometryType.Point3D;
    }
}
