using System;
using System.Globalization;
using DorneBex.Core.Units;

namespace GARRINIX.Devices
{
    /// <summary>
    /// A value with the unit it is measured in. The value is usually a number; a value of another
    /// kind is kept as it is and can only be shown, not converted.
    /// </summary>
    public class UnitValue
    {
        public UnitValue() : this(null, Unit.None)
        {
        }

        public UnitValue(object value, Unit unit)
        {
            Value = value;
            Unit = unit ?? Unit.None;
        }

        public object Value { get; }

        public Unit Unit { get; }

        /// <summary>
        /// The value as a number; NaN without a value.
        /// </summary>
        public double ToDouble() =>
            Value == null ? double.NaN : Convert.ToDouble(Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// The same quantity in another unit of the same kind, e.g. 1 m gives 3.28 ft.
        /// </summary>
        public UnitValue ConvertTo(Unit unit)
        {
            if (Value == null) return new UnitValue(null, unit);
            return new UnitValue(UnitConverter.ConvertValue(ToDouble(), Unit, unit), unit);
        }

        public override string ToString() => $"{Value} {Unit.ToShortString()}".Trim();
    }
}
