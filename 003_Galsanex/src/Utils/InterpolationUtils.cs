/*
 * Interpolates between grid samples, where x and y are fractions in [0, 1]. Cubic interpolation
 * uses the Catmull-Rom spline through four samples, with x running from p[1] to p[2]. Linear
 * interpolation uses two samples. The two-dimensional forms interpolate each row along y first and
 * then combine the row results along x.
 */
namespace Galsanex.Utils
{
    public static class InterpolationUtils
    {
        public static double CubicInterpolate(double[] p, double x)
        {
            // At x = 0 the result is p[1] and at x = 1 it is p[2]; p[0] and p[3] only shape the
            // curve between them.
            return p[1] + 0.5 * x * (p[2] - p[0] + x * (2.0 * p[0] - 5.0 * p[1] + 4.0 * p[2] - p[3] + x * (3.0 * (p[1] - p[2]) + p[3] - p[0])));
        }

        public static double BicubicInterpolate(double[][] p, double x, double y)
        {
            var arr = new double[4];
            arr[0] = CubicInterpolate(p[0], y);
            arr[1] = CubicInterpolate(p[1], y);
            arr[2] = CubicInterpolate(p[2], y);
            arr[3] = CubicInterpolate(p[3], y);
            return CubicInterpolate(arr, x);
        }
        
        public static double LinearInterpolate(double[] p, double x)
        {
            // The result is p[0] when x = 0 and p[1] when x = 1, for example p = {2, 6} with x =
            // 0.25 gives 3.
            return p[0] * (1 - x) + p[1] * x;
        }
        
        public static double BilinearInterpolate(double[][] p, double x, double y)
        {
            var arr = new double[2];
            arr[0] = LinearInterpolate(p[0], y);
            arr[1] = LinearInterpolate(p[1], y);
            return LinearInterpolate(arr, x);
        }
    }
}
