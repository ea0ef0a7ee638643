/*
 * Turns a clockwise-from-north azimuth into display text in three formats. FromAzimuth normalizes
 * the angle, stores it and precomputes the whole-degree quadrant text. AzimuthDisplay and
 * QuadrantDmsDisplay derive their text from the stored azimuth on each read, and Format picks one
 * of the three by MeasureBearingFormat.
 */
using GARRINIX.Geometry; using Galsanex.Data;
using System;
using System.Globalization;
using System.Linq;

namespace Galsanex.ViewModel.Map.Measuring
{
    /// <summary>
    /// North-referenced bearing, independent of magnetic declination. Azimuth
    /// math (vertex angles) always works clockwise from north; quadrant bearing
    /// is a display format of the same azimuth.
    /// </summary>
    public readonly record struct QuadrantBearing(double Azimuth, string Display)
    {
        public static QuadrantBearing FromAzimuth(double azimuth)
        {
            double normalized = GeoMath.NormalizeAngle(azimuth);
            // The boundaries count 90 and 270 as north, so due east reads "N 90° E" and due west
            // "N 90° W", while 180 falls in the south-west case and reads "S 0° W".
            string verticalDirection = normalized <= 90 || normalized >= 270 ? "N" : "S";
            string horizontalDirection = normalized < 180 ? "E" : "W";

            // The angle is measured from the north or south axis toward east or west: 135 gives "S
            // 45° E" and 300 gives "N 60° W".
            double angle = verticalDirection == "N"
                ? (horizontalDirection == "E" ? normalized : 360 - normalized)
                : (horizontalDirection == "E" ? 180 - normalized : normalized - 180);

            string display = $"{verticalDirection} {angle.ToString("0", CultureInfo.CurrentCulture)}° {horizontalDirection}";
            return new(normalized, display);
        }

        /// <summary>
        /// Pads to three whole digits, so an azimuth of 5 shows as "005°".
        /// </summary>
        public string AzimuthDisplay => Azimuth.ToString("000", CultureInfo.CurrentCulture) + "°";

        public string QuadrantDmsDisplay
        {
            get
            {
                double normalized = GeoMath.NormalizeAngle(Azimuth);
                string verticalDirection = normalized <= 90 || normalized >= 270 ? "N" : "S";
                string horizontalDirection = normalized < 180 ? "E" : "W";

                double angle = verticalDirection == "N"
                    ? (horizontalDirection == "E" ? normalized : 360 - normalized)
                    : (horizontalDirection == "E" ? 180 - normalized : normalized - 180);

                return $"{verticalDirection} {ToDms(angle)} {horizontalDirection}";
            }
        }

        private static string ToDms(double degrees)
        {
            // Rounding to whole seconds before splitting lets carries propagate: 12.99999 becomes
            // 46800 seconds and prints 13°00'00" instead of showing 60 seconds.
            int totalSeconds = (int)Math.Round(degrees * 3600, MidpointRounding.AwayFromZero);
            int d = totalSeconds / 3600;
            int m = (totalSeconds % 3600) / 60;
            int s = totalSeconds % 60;
            return string.Format(CultureInfo.CurrentCulture, "{0}°{1:00}'{2:00}\"", d, m, s);
        }

        /// <summary>
        /// Quadrant and any unlisted format return Display, the text stored at construction.
        /// </summary>
        public string Format(MeasureBearingFormat format) => format switch
        {
            MeasureBearingFormat.QuadrantDms => QuadrantDmsDisplay,
            MeasureBearingFormat.Azimuth => AzimuthDisplay,
            _ => Display
        };
    }
}
