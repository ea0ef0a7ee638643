using GARRINIX.Geometry.Geodesy;

namespace GARRINIX.Positioning
{
    /// <summary>
    /// Coordinates on the ellipsoid with an elevation (meters) above it.
    /// </summary>
    public readonly struct GlobalPosition
    {
        public GlobalPosition(GlobalCoordinates coordinates, double elevation)
        {
            Coordinates = coordinates;
            Elevation = elevation;
        }

        public GlobalCoordinates Coordinates { get; }

        public double Elevation { get; }
    }
}
