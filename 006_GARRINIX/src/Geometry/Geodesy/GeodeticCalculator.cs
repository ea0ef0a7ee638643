/*
 * Solves the direct geodesic problem (destination from a start, an initial bearing and a distance)
 * and the inverse one (distance between two points) with Vincenty's iterative formulas on the
 * given ellipsoid. Both work on reduced latitudes, where tan U = (1 − f) tan φ. Each refines one
 * angle until it changes by less than Tolerance or MaxIterations passes are done, then applies the
 * A and B series in u². Distances are in the unit of the ellipsoid's axes.
 */
using System;
using GARRINIX.Positioning;

namespace GARRINIX.Geometry.Geodesy
{
    /// <summary>
    /// Vincenty's direct and inverse solutions on an ellipsoid.
    /// </summary>
    public static class GeodeticCalculator
    {
        /// <summary>
        /// Caps each iteration; if the tolerance is not reached in time, the last iterate is used
        /// as it is.
        /// </summary>
        private const int MaxIterations = 200;
        /// <summary>
        /// Compared against sigma or lambda in radians; on an Earth-sized ellipsoid, 1e-12 rad is
        /// far below a millimetre.
        /// </summary>
        private const double Tolerance = 1e-12;

        /// <summary>
        /// The point reached from start along the given initial bearing after the given distance
        /// (meters).
        /// </summary>
        public static GlobalCoordinates CalculateEndingGlobalCoordinates(Ellipsoid ellipsoid, GlobalCoordinates start, Angle startBearing, double distance)
        {
            double a = ellipsoid.SemiMajorAxis, b = ellipsoid.SemiMinorAxis, f = ellipsoid.Flattening;
            double alpha1 = startBearing.Radians;
            double sinAlpha1 = Math.Sin(alpha1), cosAlpha1 = Math.Cos(alpha1);

            // Reduced latitude of the start, kept as tan, cos and sin.
            double tanU1 = (1 - f) * Math.Tan(start.Latitude.Radians);
            double cosU1 = 1 / Math.Sqrt(1 + tanU1 * tanU1), sinU1 = tanU1 * cosU1;
            // Angular distance on the auxiliary sphere from the equator to the start, along the
            // geodesic.
            double sigma1 = Math.Atan2(tanU1, cosAlpha1);
            // The azimuth where the geodesic crosses the equator; it is the same for every point
            // on the line.
            double sinAlpha = cosU1 * sinAlpha1;
            double cosSqAlpha = 1 - sinAlpha * sinAlpha;
            // u² = cos²α (a² − b²) / b²; A and B are the series that relate arcs on the sphere to
            // lengths on the ellipsoid.
            double uSq = cosSqAlpha * (a * a - b * b) / (b * b);
            double bigA = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
            double bigB = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));

            // The first guess treats the distance as lying on a sphere of radius b·A; each pass
            // adds the ellipsoidal correction deltaSigma.
            double sigma = distance / (b * bigA);
            double sinSigma = 0, cosSigma = 1, cos2SigmaM = 0;
            for (int i = 0; i < MaxIterations; i++)
            {
                cos2SigmaM = Math.Cos(2 * sigma1 + sigma);
                sinSigma = Math.Sin(sigma);
                cosSigma = Math.Cos(sigma);
                double deltaSigma = bigB * sinSigma * (cos2SigmaM + bigB / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM) -
                    bigB / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));
                // Next sigma = s / (b·A) + deltaSigma; the loop stops when it moves by less than
                // Tolerance.
                double next = distance / (b * bigA) + deltaSigma;
                if (Math.Abs(next - sigma) < Tolerance)
                {
                    sigma = next;
                    break;
                }

                sigma = next;
            }

            // Recomputed because the loop's trig values belong to the sigma before its last
            // update.
            sinSigma = Math.Sin(sigma);
            cosSigma = Math.Cos(sigma);
            cos2SigmaM = Math.Cos(2 * sigma1 + sigma);

            double tmp = sinU1 * sinSigma - cosU1 * cosSigma * cosAlpha1;
            // Latitude taken back from the auxiliary sphere; the (1 − f) factor undoes the
            // reduction.
            double lat2 = Math.Atan2(sinU1 * cosSigma + cosU1 * sinSigma * cosAlpha1, (1 - f) * Math.Sqrt(sinAlpha * sinAlpha + tmp * tmp));
            // lambda is the longitude change on the auxiliary sphere; L below corrects it to the
            // ellipsoid through C.
            double lambda = Math.Atan2(sinSigma * sinAlpha1, cosU1 * cosSigma - sinU1 * sinSigma * cosAlpha1);
            double c = f / 16 * cosSqAlpha * (4 + f * (4 - 3 * cosSqAlpha));
            double l = lambda - (1 - c) * f * sinAlpha *
                (sigma + c * sinSigma * (cos2SigmaM + c * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));

            // Adding 3π before % keeps the dividend positive, since C#'s % takes the sign of the
            // dividend. E.g. lon2 = 3.5 rad gives (3.5 + 3π) % 2π − π ≈ −2.783 rad, the same
            // meridian.
            double lon2 = start.Longitude.Radians + l;
            // Keep the longitude within -180..180.
            lon2 = (lon2 + 3 * Math.PI) % (2 * Math.PI) - Math.PI;

            return new GlobalCoordinates(Angle.FromRadians(lat2), Angle.FromRadians(lon2));
        }

        /// <summary>
        /// The surface distance between two positions and their change of elevation.
        /// </summary>
        public static GeodeticMeasurement CalculateGeodeticMeasurement(Ellipsoid ellipsoid, GlobalPosition start, GlobalPosition end)
        {
            // Elevation does not enter the distance; the change is end minus start, e.g. 100 m to
            // 130 m gives +30.
            double distance = CalculateEllipsoidalDistance(ellipsoid, start.Coordinates, end.Coordinates);
            return new GeodeticMeasurement(distance, end.Elevation - start.Elevation);
        }

        private static double CalculateEllipsoidalDistance(Ellipsoid ellipsoid, GlobalCoordinates start, GlobalCoordinates end)
        {
            double a = ellipsoid.SemiMajorAxis, b = ellipsoid.SemiMinorAxis, f = ellipsoid.Flattening;
            // L is the longitude difference on the ellipsoid; lambda, its value on the auxiliary
            // sphere, starts at L and is refined.
            double l = end.Longitude.Radians - start.Longitude.Radians;
            double u1 = Math.Atan((1 - f) * Math.Tan(start.Latitude.Radians));
            double u2 = Math.Atan((1 - f) * Math.Tan(end.Latitude.Radians));
            double sinU1 = Math.Sin(u1), cosU1 = Math.Cos(u1);
            double sinU2 = Math.Sin(u2), cosU2 = Math.Cos(u2);

            double lambda = l, sinSigma = 0, cosSigma = 0, sigma = 0, cosSqAlpha = 0, cos2SigmaM = 0;
            for (int i = 0; i < MaxIterations; i++)
            {
                double sinLambda = Math.Sin(lambda), cosLambda = Math.Cos(lambda);
                double t1 = cosU2 * sinLambda;
                double t2 = cosU1 * sinU2 - sinU1 * cosU2 * cosLambda;
                sinSigma = Math.Sqrt(t1 * t1 + t2 * t2);
                if (sinSigma == 0)
                {
                    // The same point.
                    return 0;
                }

                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                // The equator-crossing azimuth again, now derived from the current lambda.
                double sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
                cosSqAlpha = 1 - sinAlpha * sinAlpha;
                // On the equator cosSqAlpha is zero and the term drops out.
                cos2SigmaM = cosSqAlpha == 0 ? 0 : cosSigma - 2 * sinU1 * sinU2 / cosSqAlpha;
                double c = f / 16 * cosSqAlpha * (4 + f * (4 - 3 * cosSqAlpha));
                // Next lambda = L + (1 − C) f sinα (σ + …); the loop stops once it changes by less
                // than Tolerance.
                double next = l + (1 - c) * f * sinAlpha *
                    (sigma + c * sinSigma * (cos2SigmaM + c * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
                if (Math.Abs(next - lambda) < Tolerance)
                {
                    lambda = next;
                    break;
                }

                lambda = next;
            }

            // A and B are formed once, from the final cos²α, just as in the direct method.
            double uSq = cosSqAlpha * (a * a - b * b) / (b * b);
            double bigA = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
            double bigB = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));
            double deltaSigma = bigB * sinSigma * (cos2SigmaM + bigB / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM) -
                bigB / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));

            // s = b·A·(σ − Δσ): the arc on the auxiliary sphere, corrected by Δσ and scaled to the
            // ellipsoid.
            return b * bigA * (sigma - deltaSigma);
        }
    }
}
