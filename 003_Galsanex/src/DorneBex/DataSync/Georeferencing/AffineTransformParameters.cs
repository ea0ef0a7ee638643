using System;

namespace DorneBex.DataSync.Georeferencing
{
    /// <summary>
    /// Six-term affine transform from pixel (column, row) to map (X, Y), in the order of a world
    /// file or GDAL geotransform: X = A + B·column + C·row, Y = D + E·column + F·row.
    /// </summary>
    public record AffineTransformParameters(double A, double B, double C, double D, double E, double F)
    {
        /// <summary>
        /// How far the image's column axis is turned from the map's X axis, in degrees (0 for a
        /// north-up image).
        /// </summary>
        public double RotationDegrees => Math.Abs(Math.Atan2(E, B) * 180.0 / Math.PI);

        public (double X, double Y) Transform(double column, double row)
            => (A + B * column + C * row, D + E * column + F * row);

        /// <summary>
        /// Pixel (column, row) of a map position; a degenerate transform throws.
        /// </summary>
        public (double Column, double Row) InverseTransform(double x, double y)
        {
            double determinant = B * F - C * E;
            if (determinant == 0)
                throw new InvalidOperationException("The affine transform cannot be inverted");
            double dx = x - A;
            double dy = y - D;
            return ((F * dx - C * dy) / determinant, (B * dy - E * dx) / determinant);
        }
    }
}
