/*
 * Converts a value in an NMEA unit to meters, passing NaN through unchanged.
 */
using DorneBex.Core.Units;

namespace GARRINIX.Nmea
{
    public static class NmeaUnitExtensions
    {
        public static double ConvertToMeters(this NmeaUnit nmeaUnit, double value)
        {
            if (double.IsNaN(value))
            {
                return double.NaN;
            }

            // Any unit other than Meters is treated as feet.
            if (nmeaUnit != NmeaUnit.Meters)
            {
                return UnitConverter.ConvertValue(value, Unit.Feet, Unit.Meter);
            }

            return value;
        }
    }
}
