using DorneBex.Core.Units;

namespace DorneBex.Gis.Units
{
    public static class UnitPreferenceExtensions
    {
        /// <summary>
        /// The unit a distance preference names. Dynamic, None and a whole set give the small unit
        /// of the system (feet or meters).
        /// </summary>
        public static Unit GetDistanceUnits(this UnitPreferenceDistance preference, UnitSystem unitSystem)
        {
            switch (preference)
            {
                case UnitPreferenceDistance.Feet:
                    return Unit.Feet;
                case UnitPreferenceDistance.Yard:
                    return Unit.Yard;
                case UnitPreferenceDistance.Mile:
                    return Unit.Mile;
                case UnitPreferenceDistance.Meter:
                    return Unit.Meter;
                case UnitPreferenceDistance.Kilometer:
                    return Unit.Kilometer;
                case UnitPreferenceDistance.Imperial:
                    return Unit.Feet;
                case UnitPreferenceDistance.Metric:
                    return Unit.Meter;
                default:
                    return unitSystem == UnitSystem.Imperial ? Unit.Feet : Unit.Meter;
            }
        }

        /// <summary>
        /// The unit an area preference names. Dynamic, None and a whole set give the small unit of
        /// the system (square feet or square meters).
        /// </summary>
        public static Unit GetAreaUnit(this UnitPreferenceArea preference, UnitSystem unitSystem)
        {
            switch (preference)
            {
                case UnitPreferenceArea.SquareFeet:
                    return Unit.SquareFeet;
                case UnitPreferenceArea.SquareYards:
                    return Unit.SquareYards;
                case UnitPreferenceArea.Acres:
                    return Unit.Acres;
                case UnitPreferenceArea.SquareMiles:
                    return Unit.SquareMiles;
                case UnitPreferenceArea.SquareMeter:
                    return Unit.SquareMeters;
                case UnitPreferenceArea.Hectare:
                    return Unit.Hectares;
                case UnitPreferenceArea.SquareKilometer:
                    return Unit.SquareKilometers;
                case UnitPreferenceArea.Imperial:
                    return Unit.SquareFeet;
                case UnitPreferenceArea.Metric:
                    return Unit.SquareMeters;
                default:
                    return unitSystem == UnitSystem.Imperial ? Unit.SquareFeet : Unit.SquareMeters;
            }
        }
    }
}
