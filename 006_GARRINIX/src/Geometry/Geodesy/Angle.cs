/*
 * Holds an angle in degrees and converts it to and from radians on each call; e.g. 180 degrees
 * gives π.
 */
using System;

namespace GARRINIX.Geometry.Geodesy
{
    /// <summary>
    /// An angle given in degrees.
    /// </summary>
    public readonly struct Angle
    {
        public Angle(double degrees)
        {
            Degrees = degrees;
        }

        public double Degrees { get; }

        public double Radians => Degrees * Math.PI / 180.0;

        public static Angle FromRadians(double radians) => new Angle(radians * 180.0 / Math.PI);
    }
}
