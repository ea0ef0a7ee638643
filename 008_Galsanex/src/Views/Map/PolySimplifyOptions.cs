/*
 * Immutable pair of polygon simplification settings with a None instance whose tolerance is
 * int.MaxValue, plus equality that compares tolerances within double.Epsilon.
 */
using System;
using SkiaSharp;

namespace Galsanex.Views.Map
{
    public sealed record PolySimplifyOptions(bool HighQuality, double Tolerance)
    {
        public static PolySimplifyOptions None { get; } = new PolySimplifyOptions(false, int.MaxValue);

        public override int GetHashCode()
        {
            return HighQuality.GetHashCode() * 397 ^ Tolerance.GetHashCode();
        }

        /// <summary>
        /// Tolerances match only when they differ by less than double.Epsilon, which in practice
        /// means exact equality.
        /// </summary>
        public bool Equals(PolySimplifyOptions? other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return HighQuality == other.HighQuality && Math.Abs(Tolerance - other.Tolerance) < double.Epsilon;
        }
    }
}
