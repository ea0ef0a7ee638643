using DorneBex.Core.Units;

namespace DorneBex.Gis.Units
{
    /// <summary>
    /// An area on the ground, held in square meters.
    /// </summary>
    public struct Area
    {
        /// <summary>
        /// One acre, the point where a dynamic imperial area switches from square feet.
        /// </summary>
        private const double AcreInSquareMeters = 4046.8564224;

        /// <summary>
        /// One hectare, the point where a dynamic metric area switches from square meters.
        /// </summary>
        private const double HectareInSquareMeters = 10000;

        public Area(double squareMeters)
        {
            SquareMeters = squareMeters;
        }

        public double SquareMeters { get; set; }

        /// <summary>
        /// The prefix, the value and the unit's abbreviation, e.g. "area: 1.25 ha". Dynamic and
        /// None pick the unit by size, a set (Imperial, Metric) its small unit.
        /// </summary>
        public string GetAreaDisplayValue(UnitPreferenceArea unitPreferenceArea, UnitSystem unitSystem, string prefix)
        {
            Unit unit;
            if (unitPreferenceArea == UnitPreferenceArea.Dynamic || unitPreferenceArea == UnitPreferenceArea.None)
            {
                unit = unitSystem == UnitSystem.Imperial
                    ? (SquareMeters < AcreInSquareMeters ? Unit.SquareFeet : Unit.Acres)
                    : (SquareMeters < HectareInSquareMeters ? Unit.SquareMeters : Unit.Hectares);
            }
            else
            {
                unit = unitPreferenceArea.GetAreaUnit(unitSystem);
            }

            var value = UnitConverter.ConvertValue(SquareMeters, Unit.SquareMeters, unit);
            return $"{prefix}{value:N2} {unit.ShortDisplay}";
        }
    }
}
