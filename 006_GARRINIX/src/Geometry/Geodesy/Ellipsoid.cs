namespace GARRINIX.Geometry.Geodesy
{
    /// <summary>
    /// A reference ellipsoid, given by its semi-major axis (meters) and flattening.
    /// </summary>
    public sealed class Ellipsoid
    {
        public static readonly Ellipsoid WGS84 = new Ellipsoid(6378137.0, 1 / 298.257223563);

        public Ellipsoid(double semiMajorAxis, double flattening)
        {
            SemiMajorAxis = semiMajorAxis;
            Flattening = flattening;
            SemiMinorAxis = semiMajorAxis * (1 - flattening);
        }

        public double SemiMajorAxis { get; }

        public double SemiMinorAxis { get; }

        public double Flattening { get; }
    }
}
