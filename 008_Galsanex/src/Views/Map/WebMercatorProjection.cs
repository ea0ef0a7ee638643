/*
 * Converts latitude to and from a Mercator y kept in degree-like units, so latitude 0 gives y 0
 * because tan(π/4) is 1.
 */
using System;

namespace Galsanex.Views.Map;

public class WebMercatorProjection
{
    public static double LatitudeToY(double latitude)
    {
        // At or past the poles the tangent reaches 0 or infinity, so infinities are returned
        // directly.
        if (latitude <= -90)
            return double.NegativeInfinity;
        if (latitude >= 90)
            return double.PositiveInfinity;

        return (Math.Log(Math.Tan(((latitude + 90) * Math.PI) / 360)) * 180) /
               Math.PI;
    }

    public static double YToLatitude(double y)
    {
        return 90 - (Math.Atan(Math.Exp((-y * Math.PI) / 180)) * 360) / Math.PI;
    }
}
