using System;

namespace DorneBex.Core.Units
{
    /// <summary>
    /// One conversion a unit knows: a value in the owning unit times <see cref="Factor"/> is the
    /// value in <see cref="ToUnit"/>. <see cref="ConvertValue(double, Unit, Unit)"/> finds the
    /// path between two units.
    /// </summary>
    public class UnitConverter
    {
        public UnitConverter(Unit toUnit, double factor)
        {
            ToUnit = toUnit;
            Factor = factor;
        }

        public Unit ToUnit { get; }

        public double Factor { get; }

        /// <summary>
        /// Converts directly when one unit names the other, else through a unit both convert to.
        /// Units with no path between them (different kinds) throw.
        /// </summary>
        public static double ConvertValue(double value, Unit fromUnit, Unit toUnit)
        {
            if (ReferenceEquals(fromUnit, toUnit))
            {
                return value;
            }

            foreach (var converter in fromUnit.Converters)
            {
                if (ReferenceEquals(converter.ToUnit, toUnit))
                {
                    return value * converter.Factor;
                }
            }

            foreach (var converter in toUnit.Converters)
            {
                if (ReferenceEquals(converter.ToUnit, fromUnit))
                {
                    return value / converter.Factor;
                }
            }

            foreach (var fromConverter in fromUnit.Converters)
            {
                foreach (var toConverter in toUnit.Converters)
                {
                    if (ReferenceEquals(fromConverter.ToUnit, toConverter.ToUnit))
                    {
                        return value * fromConverter.Factor / toConverter.Factor;
                    }
                }
            }

            throw new InvalidOperationException($"Cannot convert {fromUnit} to {toUnit}");
        }

        /// <summary>
        /// A missing value stays missing.
        /// </summary>
        public static double? ConvertValue(double? value, Unit fromUnit, Unit toUnit)
        {
            return value.HasValue ? ConvertValue(value.Value, fromUnit, toUnit) : null;
        }
    }
}
