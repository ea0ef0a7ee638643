/*
 * Converts between the geometry library's Point2D, which holds X as longitude and Y as latitude,
 * and Google Maps' LatLng, which holds latitude first. The two-argument ToLatLng uses the
 * LatLng-to-Point2D comparison to decide whether an existing LatLng can be returned instead of a
 * new one. Both Equals overloads treat two nulls as equal and one null as unequal, and compare
 * coordinates with a float.Epsilon tolerance.
 */
using System;
using Android.Gms.Maps.Model;
using GARRINIX.Geometry;

namespace Galsanex.Droid.Renderers
{
    internal static class LatLngExtensions
    {
        public static LatLng ToLatLng(this Point2D point)
        {
            if (point == null)
            {
                throw new ArgumentNullException(nameof(point));
            }

            // Y is passed as the latitude, for example Point2D(X 13.4, Y 52.5) becomes
            // LatLng(52.5, 13.4).
            return new LatLng(point.Y, point.X);
        }

        /// <summary>
        /// Returns refToUpdate when it already holds the point, avoiding a new LatLng; otherwise, or for
        /// a null refToUpdate, returns a new instance.
        /// </summary>
        public static LatLng ToLatLng(this Point2D point, LatLng refToUpdate)
        {
            if (point == null)
            {
                throw new ArgumentNullException(nameof(point));
            }

            if (refToUpdate == null)
            {
                return ToLatLng(point);
            }

            // This resolves to the LatLng-to-Point2D overload below, which compares Longitude with
            // X and Latitude with Y.
            if (Equals(refToUpdate, point))
            {
                return refToUpdate;
            }

            return ToLatLng(point);
        }

        public static bool Equals(LatLng first, LatLng second)
        {
            if (first == null)
            {
                return second == null;
            }

            if (second == null)
            {
                return false;
            }

            // float.Epsilon is about 1.4e-45, so in practice this compares both coordinates for an
            // exact match.
            return Math.Abs(first.Longitude - second.Longitude) < float.Epsilon && Math.Abs(first.Latitude - second.Latitude) < float.Epsilon;
        }

        public static bool Equals(this LatLng first, Point2D second)
        {
            if (first == null)
            {
                return second == null;
            }

            if (second == null)
            {
                return false;
            }

            return Math.Abs(first.Longitude - second.X) < float.Epsilon && Math.Abs(first.Latitude - second.Y) < float.Epsilon;
        }
    }
}
