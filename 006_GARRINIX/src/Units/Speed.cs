/*
 * Keeps a speed as meters per second and converts on every get and set. Knots are computed here
 * from a fixed factor, while km/h and mph go through UnitConverter. Addition and ordering compare
 * the stored meters per second.
 */
using DorneBex.Core.Units;

namespace GARRINIX.Units
{
    /// <summary>
    /// A speed over ground, held in meters per second.
    /// </summary>
    public struct Speed
    {
        /// <summary>
        /// One knot, a nautical mile (1852 m) per hour, in meters per second.
        /// </summary>
        private const double MetersPerSecondPerKnot = 1852.0 / 3600.0;

        public Speed(double metersPerSecond)
        {
            MetersPerSecond = metersPerSecond;
        }

        /// <summary>
        /// Because Speed is a struct, setting a property on a copy leaves the original unchanged.
        /// </summary>
        public double MetersPerSecond { get; set; }

        public double Knots
        {
            // Worked example: 10 m/s ÷ (1852 / 3600 ≈ 0.5144) ≈ 19.44 knots.
            get => MetersPerSecond / MetersPerSecondPerKnot;
            // Setting 1 knot stores 1852 / 3600 ≈ 0.5144 m/s.
            set => MetersPerSecond = value * MetersPerSecondPerKnot;
        }

        public double KilometersPerHour
        {
            get => UnitConverter.ConvertValue(MetersPerSecond, Unit.MetersPerSecond, Unit.KilometersPerHour);
            set => MetersPerSecond = UnitConverter.ConvertValue(value, Unit.KilometersPerHour, Unit.MetersPerSecond);
        }

        public double MilesPerHour
        {
            get => UnitConverter.ConvertValue(MetersPerSecond, Unit.MetersPerSecond, Unit.MilesPerHour);
            set => MetersPerSecond = UnitConverter.ConvertValue(value, Unit.MilesPerHour, Unit.MetersPerSecond);
        }

        /// <summary>
        /// Operands are combined and compared by MetersPerSecond alone.
        /// </summary>
        public static Speed operator +(Speed left, Speed right) => new Speed(left.MetersPerSecond + right.MetersPerSecond);

        public static bool operator <(Speed left, Speed right) => left.MetersPerSecond < right.MetersPerSecond;

        public static bool operator >(Speed left, Speed right) => left.MetersPerSecond > right.MetersPerSecond;

        public static bool operator <=(Speed left, Speed right) => left.MetersPerSecond <= right.MetersPerSecond;

        public static bool operator >=(Speed left, Speed right) => left.MetersPerSecond >= right.MetersPerSecond;
    }
}
