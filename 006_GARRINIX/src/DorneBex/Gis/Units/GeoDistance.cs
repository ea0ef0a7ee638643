using System;
using DorneBex.Core.Units;

namespace DorneBex.Gis.Units
{
    /// <summary>
    /// A distance on the ground, held in meters.
    /// </summary>
    public struct GeoDistance : IComparable<GeoDistance>
    {
        public GeoDistance(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; set; }

        public double Feet
        {
            get => UnitConverter.ConvertValue(Meters, Unit.Meter, Unit.Feet);
            set => Meters = UnitConverter.ConvertValue(value, Unit.Feet, Unit.Meter);
        }

        public double Kilometers => UnitConverter.ConvertValue(Meters, Unit.Meter, Unit.Kilometer);

        public double Miles => UnitConverter.ConvertValue(Meters, Unit.Meter, Unit.Mile);

        /// <summary>
        /// Shown by size: meters below a kilometer, else kilometers; feet below a mile, else miles.
        /// </summary>
        public string ToString(UnitSystem unitSystem)
        {
            return GetDistanceDisplayValue(UnitPreferenceDistance.Dynamic, unitSystem, string.Empty);
        }

        public override string ToString() => ToString(UnitSystem.Metric);

        /// <summary>
        /// The prefix, the value and the unit's abbreviation, e.g. "distance: 12.30 m". Dynamic
        /// and None pick the unit by size, a set (Imperial, Metric) its small unit.
        /// </summary>
        public string GetDistanceDisplayValue(UnitPreferenceDistance unitPreferenceDistance, UnitSystem unitSystem, string prefix)
        {
            Unit unit;
            if (unitPreferenceDistance == UnitPreferenceDistance.Dynamic || unitPreferenceDistance == UnitPreferenceDistance.None)
            {
                unit = unitSystem == UnitSystem.Imperial
                    ? (Miles < 1 ? Unit.Feet : Unit.Mile)
                    : (Kilometers < 1 ? Unit.Meter : Unit.Kilometer);
            }
            else
            {
                unit = unitPreferenceDistance.GetDistanceUnits(unitSystem);
            }

            var value = UnitConverter.ConvertValue(Meters, Unit.Meter, unit);
            return $"{prefix}{value:N2} {unit.ShortDisplay}";
        }

        /// <summary>
        /// Perimeter and area on one line, e.g. "perimeter: 40.00 m, area: 100.00 m²".
        /// </summary>
        public string GetPolygonDisplayValue(Area area, UnitPreferenceArea unitPreferenceArea, UnitPreferenceDistance unitPreferenceDistance, UnitSystem unitSystem)
        {
            return GetDistanceDisplayValue(unitPreferenceDistance, unitSystem, "perimeter: ") + ", " +
                   area.GetAreaDisplayValue(unitPreferenceArea, unitSystem, "area: ");
        }

        public int CompareTo(GeoDistance other) => Meters.CompareTo(other.Meters);

        public static GeoDistance operator +(GeoDistance left, GeoDistance right) => new GeoDistance(left.Meters + right.Meters);

        public static bool operator <(GeoDistance left, GeoDistance right) => left.Meters < right.Meters;

        public static bool operator >(GeoDistance left, GeoDistance right) => left.Meters > right.Meters;

        public static bool operator <=(GeoDistance left, GeoDistance right) => left.Meters <= right.Meters;

        public static bool operator >=(GeoDistance left, GeoDistance right) => left.Meters >= right.Meters;
    }
}
