/*
 * Converts angles between degrees and radians by multiplying with fixed factors; the int overloads
 * take whole numbers and return the same double results as the double versions.
 */
namespace GARRINIX.Geometry
{
    public static class MathExtensions
    {
        public static double ToRadians(double degrees)
        {
            return degrees * 0.017453292519943295;
        }

        public static double ToRadians(int degrees)
        {
            return  degrees * 0.017453292519943295;
        }

        public static double ToDegrees(double radians)
        {
            return radians * 57.29577951308232;
        }

        public static double ToDegrees(int radians)
        {
            return radians * 57.29577951308232;
        }
        
    }
}
