using System;
using System.Collections.Generic;

namespace DorneBex.Core.Units
{
    /// <summary>
    /// A unit of measure with its display names and the conversions it knows to other units.
    /// Each known unit converts to the base unit of its kind (meter, square meter, meter per
    /// second), so any two units of one kind convert through that base.
    /// </summary>
    public class Unit
    {
        // Base units first: the units after them name these in their conversions.
        public static readonly Unit Meter = new Unit("Meter", "m", "meters", Array.Empty<UnitConverter>());
        public static readonly Unit SquareMeters = new Unit("SquareMeters", "m²", "square meters", Array.Empty<UnitConverter>());
        public static readonly Unit MetersPerSecond = new Unit("MetersPerSecond", "m/s", "meters per second", Array.Empty<UnitConverter>());

        public static readonly Unit Centimeters = new Unit("Centimeters", "cm", "centimeters", To(Meter, 0.01));
        public static readonly Unit Kilometer = new Unit("Kilometer", "km", "kilometers", To(Meter, 1000));
        public static readonly Unit Inches = new Unit("Inches", "in", "inches", To(Meter, 0.0254));
        public static readonly Unit Feet = new Unit("Feet", "ft", "feet", To(Meter, 0.3048));
        public static readonly Unit Yard = new Unit("Yard", "yd", "yards", To(Meter, 0.9144));
        public static readonly Unit Mile = new Unit("Mile", "mi", "miles", To(Meter, 1609.344));

        public static readonly Unit SquareKilometers = new Unit("SquareKilometers", "km²", "square kilometers", To(SquareMeters, 1000000));
        public static readonly Unit Hectares = new Unit("Hectares", "ha", "hectares", To(SquareMeters, 10000));
        public static readonly Unit SquareFeet = new Unit("SquareFeet", "ft²", "square feet", To(SquareMeters, 0.09290304));
        public static readonly Unit SquareYards = new Unit("SquareYards", "yd²", "square yards", To(SquareMeters, 0.83612736));
        public static readonly Unit Acres = new Unit("Acres", "ac", "acres", To(SquareMeters, 4046.8564224));
        public static readonly Unit SquareMiles = new Unit("SquareMiles", "mi²", "square miles", To(SquareMeters, 2589988.110336));

        public static readonly Unit KilometersPerHour = new Unit("KilometersPerHour", "km/h", "kilometers per hour", To(MetersPerSecond, 1000.0 / 3600.0));
        public static readonly Unit MilesPerHour = new Unit("MilesPerHour", "mph", "miles per hour", To(MetersPerSecond, 0.44704));

        public static readonly Unit Degrees = new Unit("Degrees", "°", "degrees", Array.Empty<UnitConverter>());
        public static readonly Unit Hertz = new Unit("Hertz", "Hz", "hertz", Array.Empty<UnitConverter>());

        /// <summary>
        /// No unit: values are shown bare and convert only to themselves.
        /// </summary>
        public static readonly Unit None = new Unit("None", string.Empty, string.Empty, Array.Empty<UnitConverter>());

        protected Unit(string name, string shortDisplay, string longDisplay, UnitConverter[] converters)
        {
            Name = name;
            ShortDisplay = shortDisplay;
            LongDisplay = longDisplay;
            Converters = converters ?? Array.Empty<UnitConverter>();
        }

        public string Name { get; }

        /// <summary>
        /// The abbreviation, e.g. "ft".
        /// </summary>
        public string ShortDisplay { get; }

        public string LongDisplay { get; }

        public IReadOnlyList<UnitConverter> Converters { get; }

        public string ToShortString() => ShortDisplay;

        public string ToLongString() => LongDisplay;

        public override string ToString() => Name;

        private static UnitConverter[] To(Unit unit, double factor) => new[] { new UnitConverter(unit, factor) };
    }
}
