/*
 * Fits longitude and latitude each as a linear function of PixelX and PixelY plus a constant, by
 * least squares over the control points. It solves the 3×3 normal equations with Cramer's rule.
 * NormalDeterminant does two jobs: it builds the normal matrix from each point's row [1, PixelX,
 * PixelY], and it returns a scale-free collinearity measure. CanCalculateTransform tests that
 * measure, and Calculate relies on it to reject input before solving. Residuals map each point's
 * map position back to pixels through the transform's inverse, and the RMS error averages their
 * squares.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorneBex.DataSync.Georeferencing
{
    /// <summary>
    /// Least-squares fit of an affine transform to ground control points, and its pixel errors.
    /// </summary>
    public static class AffineTransformCalculator
    {
        public const int MinimumControlPoints = 3;

        /// <summary>
        /// At least three points whose pixels are not all on one line.
        /// </summary>
        public static bool CanCalculateTransform(IReadOnlyList<GroundControlPoint> controlPoints)
        {
            // Null input or fewer than three points gives false, which makes Calculate throw
            // ArgumentException.
            if (controlPoints == null || controlPoints.Count < MinimumControlPoints)
                return false;
            // The measure is 1 − r² of pixel X against pixel Y, and is 0 on a line. For example,
            // pixels (0,0), (1,1), (2,2) give sxx = syy = sxy = 2, so (4−4)/4 = 0 and they are
            // rejected. Pixels (0,0), (1,0), (0,1) give sxx = syy = 2/3 and sxy = −1/3, so (4/9 −
            // 1/9)/(4/9) = 0.75.
            return Math.Abs(NormalDeterminant(controlPoints, out _)) > 1e-9;
        }

        public static AffineTransformParameters Calculate(IReadOnlyList<GroundControlPoint> controlPoints)
        {
            if (!CanCalculateTransform(controlPoints))
                throw new ArgumentException("At least three control points not on one line are required", nameof(controlPoints));

            NormalDeterminant(controlPoints, out double[,] normal);
            double[] x = new double[3];
            double[] y = new double[3];
            foreach (GroundControlPoint point in controlPoints)
            {
                // Summing row·Longitude and row·Latitude builds the two right-hand sides that go
                // with the normal matrix built from the same rows.
                double[] row = { 1, point.PixelX, point.PixelY };
                for (int i = 0; i < 3; i++)
                {
                    x[i] += row[i] * point.Longitude;
                    y[i] += row[i] * point.Latitude;
                }
            }

            // Both fits share one normal matrix, since only the right-hand side differs. The
            // coefficients are passed in the order constant, X term, Y term, longitude first.
            double[] abc = Solve(normal, x);
            double[] def = Solve(normal, y);
            return new AffineTransformParameters(abc[0], abc[1], abc[2], def[0], def[1], def[2]);
        }

        /// <summary>
        /// Distance in pixels between a point's image position and where the transform puts its
        /// map position on the image.
        /// </summary>
        public static double CalculatePixelResidual(AffineTransformParameters transform, GroundControlPoint point)
        {
            (double column, double row) = transform.InverseTransform(point.Longitude, point.Latitude);
            double dx = column - point.PixelX;
            double dy = row - point.PixelY;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public static double CalculatePixelRmsError(AffineTransformParameters transform, IReadOnlyList<GroundControlPoint> controlPoints)
        {
            // An empty list returns 0 instead of reaching Average, which would throw on an empty
            // sequence.
            if (controlPoints.Count == 0)
                return 0;
            // For example, residuals of 3 and 4 pixels give sqrt((9 + 16) / 2), which is about
            // 3.54.
            return Math.Sqrt(controlPoints.Average(p => Math.Pow(CalculatePixelResidual(transform, p), 2)));
        }

        private static double NormalDeterminant(IReadOnlyList<GroundControlPoint> controlPoints, out double[,] normal)
        {
            normal = new double[3, 3];
            // Centre the pixels for the collinearity test so that large pixel values do not hide it.
            double meanX = controlPoints.Average(p => p.PixelX);
            double meanY = controlPoints.Average(p => p.PixelY);
            double sxx = 0, syy = 0, sxy = 0;
            foreach (GroundControlPoint point in controlPoints)
            {
                double[] row = { 1, point.PixelX, point.PixelY };
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        normal[i, j] += row[i] * row[j];
                double dx = point.PixelX - meanX;
                double dy = point.PixelY - meanY;
                sxx += dx * dx;
                syy += dy * dy;
                sxy += dx * dy;
            }
            // The floor avoids dividing by zero when either spread is zero. Because sxy² never
            // exceeds sxx·syy, the numerator is then 0 as well, so the result is 0.
            double scale = Math.Max(sxx * syy, 1e-300);
            return (sxx * syy - sxy * sxy) / scale;
        }

        private static double[] Solve(double[,] matrix, double[] vector)
        {
            double determinant = Determinant(matrix);
            double[] result = new double[3];
            for (int column = 0; column < 3; column++)
            {
                // Cramer's rule replaces one column with the vector, and it does so on a copy so
                // the shared normal matrix stays intact for the second solve.
                double[,] replaced = (double[,])matrix.Clone();
                for (int row = 0; row < 3; row++)
                    replaced[row, column] = vector[row];
                result[column] = Determinant(replaced) / determinant;
            }
            return result;
        }

        /// <summary>
        /// Cofactor expansion along the first row.
        /// </summary>
        private static double Determinant(double[,] m)
            => m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
             - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
             + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
    }
}
