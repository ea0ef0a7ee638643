/*
 * Converts the stored unit preference and unit system into the units the measuring tools use, and
 * back again. FromSettings maps each named distance or area preference to the matching unit. Any
 * other value, such as Dynamic, picks an automatic mixed unit for the current unit system.
 * LengthPreference and AreaPreference invert that mapping so a chosen unit can be saved, giving
 * each fixed unit the system it belongs to. The summary properties turn the three choices into
 * short labels, which Summary joins for the toolbar.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.Units;
using Galsanex.ViewModel;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Gis.Units;
using System.Linq;
using Galsanex.Model;

namespace Galsanex.ViewModel.Map.Measuring
{
    /// <summary>
    /// Unit and format choices for measurement math and display. Distance and area
    /// can each be forced to a specific unit or left automatic (inheriting from
    /// the global unit preference). Bearing always uses azimuth math internally;
    /// only the display format varies.
    /// </summary>
    public sealed record MeasureUnits(MeasureLengthUnit Length, MeasureAreaUnit Area, MeasureBearingFormat Bearing)
    {
        /// <summary>
        /// Round-trips with LengthPreference: a stored Mile gives Miles, which maps back to (Mile,
        /// Imperial), and Dynamic under Metric gives KilometersMeters, which maps back to (Dynamic,
        /// Metric).
        /// </summary>
        public static MeasureUnits FromSettings(IAppSettings settings)
        {
            // A missing preference object falls back to the default rather than failing, while the
            // unit system is still read from settings.
            UnitPreference preference = settings.UnitPreference ?? UnitPreference.GetDefault();
            // Bearing format is not taken from settings, so every result built here starts as
            // Quadrant.
            return new(LengthFromPreference(preference.UnitPreferenceDistance, settings.UnitSystem),
                       AreaFromPreference(preference.UnitPreferenceArea, settings.UnitSystem),
                       MeasureBearingFormat.Quadrant);
        }

        /// <summary>
        /// Only the five named distances map one to one. Any other value resolves by system: Metric
        /// gives KilometersMeters and every other system gives MilesFeet.
        /// </summary>
        private static MeasureLengthUnit LengthFromPreference(UnitPreferenceDistance preference, UnitSystem system) => preference switch
        {
            UnitPreferenceDistance.Mile => MeasureLengthUnit.Miles,
            UnitPreferenceDistance.Meter => MeasureLengthUnit.Meters,
            UnitPreferenceDistance.Feet => MeasureLengthUnit.Feet,
            UnitPreferenceDistance.Yard => MeasureLengthUnit.Yards,
            UnitPreferenceDistance.Kilometer => MeasureLengthUnit.Kilometers,
            _ => system == UnitSystem.Metric ? MeasureLengthUnit.KilometersMeters : MeasureLengthUnit.MilesFeet
        };

        /// <summary>
        /// Area follows the same scheme with seven named units, for example Hectare becomes
        /// Hectares. An unnamed preference gives MetricAuto under Metric and ImperialAuto
        /// otherwise.
        /// </summary>
        private static MeasureAreaUnit AreaFromPreference(UnitPreferenceArea preference, UnitSystem system) => preference switch
        {
            UnitPreferenceArea.SquareFeet => MeasureAreaUnit.SquareFeet,
            UnitPreferenceArea.SquareYards => MeasureAreaUnit.SquareYards,
            UnitPreferenceArea.Acres => MeasureAreaUnit.Acres,
            UnitPreferenceArea.SquareMiles => MeasureAreaUnit.SquareMiles,
            UnitPreferenceArea.SquareMeter => MeasureAreaUnit.SquareMeters,
            UnitPreferenceArea.Hectare => MeasureAreaUnit.Hectares,
            UnitPreferenceArea.SquareKilometer => MeasureAreaUnit.SquareKilometers,
            _ => system == UnitSystem.Metric ? MeasureAreaUnit.MetricAuto : MeasureAreaUnit.ImperialAuto
        };

        /// <summary>
        /// The manager-style preference for persisting this length unit beyond the session.
        /// </summary>
        public (UnitPreferenceDistance Distance, UnitSystem System) LengthPreference() => Length switch
        {
            MeasureLengthUnit.MilesFeet => (UnitPreferenceDistance.Dynamic, UnitSystem.Imperial),
            MeasureLengthUnit.KilometersMeters => (UnitPreferenceDistance.Dynamic, UnitSystem.Metric),
            MeasureLengthUnit.Feet => (UnitPreferenceDistance.Feet, UnitSystem.Imperial),
            MeasureLengthUnit.Yards => (UnitPreferenceDistance.Yard, UnitSystem.Imperial),
            MeasureLengthUnit.Miles => (UnitPreferenceDistance.Mile, UnitSystem.Imperial),
            MeasureLengthUnit.Meters => (UnitPreferenceDistance.Meter, UnitSystem.Metric),
            MeasureLengthUnit.Kilometers => (UnitPreferenceDistance.Kilometer, UnitSystem.Metric),
            _ => (UnitPreferenceDistance.Dynamic, UnitSystem.Imperial)
        };

        /// <summary>
        /// The manager-style preference for persisting this area unit beyond the session.
        /// </summary>
        public (UnitPreferenceArea Area, UnitSystem System) AreaPreference() => Area switch
        {
            MeasureAreaUnit.ImperialAuto => (UnitPreferenceArea.Dynamic, UnitSystem.Imperial),
            MeasureAreaUnit.MetricAuto => (UnitPreferenceArea.Dynamic, UnitSystem.Metric),
            MeasureAreaUnit.SquareFeet => (UnitPreferenceArea.SquareFeet, UnitSystem.Imperial),
            MeasureAreaUnit.SquareYards => (UnitPreferenceArea.SquareYards, UnitSystem.Imperial),
            MeasureAreaUnit.Acres => (UnitPreferenceArea.Acres, UnitSystem.Imperial),
            MeasureAreaUnit.SquareMiles => (UnitPreferenceArea.SquareMiles, UnitSystem.Imperial),
            MeasureAreaUnit.SquareMeters => (UnitPreferenceArea.SquareMeter, UnitSystem.Metric),
            MeasureAreaUnit.Hectares => (UnitPreferenceArea.Hectare, UnitSystem.Metric),
            MeasureAreaUnit.SquareKilometers => (UnitPreferenceArea.SquareKilometer, UnitSystem.Metric),
            _ => (UnitPreferenceArea.Dynamic, UnitSystem.Imperial)
        };

        /// <summary>
        /// Automatic length shows both units of its pair, e.g. "km/m". An unlisted unit falls back
        /// to the imperial "mi/ft", just as LengthPreference falls back to Imperial.
        /// </summary>
        public string LengthSummary => Length switch
        {
            MeasureLengthUnit.MilesFeet => "mi/ft",
            MeasureLengthUnit.KilometersMeters => "km/m",
            MeasureLengthUnit.Feet => "ft",
            MeasureLengthUnit.Yards => "yd",
            MeasureLengthUnit.Miles => "mi",
            MeasureLengthUnit.Meters => "m",
            MeasureLengthUnit.Kilometers => "km",
            _ => "mi/ft"
        };

        /// <summary>
        /// Automatic area shows a single label, so ImperialAuto and Acres both read "ac", and
        /// MetricAuto and Hectares both read "ha".
        /// </summary>
        public string AreaSummary => Area switch
        {
            MeasureAreaUnit.ImperialAuto => "ac",
            MeasureAreaUnit.MetricAuto => "ha",
            MeasureAreaUnit.SquareFeet => "ft²",
            MeasureAreaUnit.SquareYards => "yd²",
            MeasureAreaUnit.Acres => "ac",
            MeasureAreaUnit.SquareMiles => "mi²",
            MeasureAreaUnit.SquareMeters => "m²",
            MeasureAreaUnit.Hectares => "ha",
            MeasureAreaUnit.SquareKilometers => "km²",
            _ => "ac"
        };

        /// <summary>
        /// Labels are sample patterns rather than values: "N°E" for quadrant, "DMS" for
        /// degrees-minutes-seconds and "000°" for a three-digit azimuth. Unlisted formats fall back
        /// to quadrant, as QuadrantBearing.Format does.
        /// </summary>
        public string BearingSummary => Bearing switch
        {
            MeasureBearingFormat.Quadrant => "N°E",
            MeasureBearingFormat.QuadrantDms => "DMS",
            MeasureBearingFormat.Azimuth => "000°",
            _ => "N°E"
        };

        /// <summary>
        /// A combined readout for the toolbar, e.g. "mi/ft · ac · N°E".
        /// </summary>
        public string Summary => $"{LengthSummary} · {AreaSummary} · {BearingSummary}";
    }
}
