/*
 * Tests the unit conversion and display helpers. UnitConverter converts values only between units
 * of the same kind. GeoDistance and Area format themselves, choosing the unit by size unless a
 * fixed unit is asked for. UnitPreference survives a trip through its text form.
 */
using System;
using DorneBex.Core.Units;
using DorneBex.Gis.Units;
using Xunit;

namespace Galsanex.Tests.Gnss;

public class UnitsTests
{
    [Fact]
    public void Converts_between_units_of_one_kind_and_refuses_other_kinds()
    {
        Assert.Equal(3.28084, UnitConverter.ConvertValue(1.0, Unit.Meter, Unit.Feet), 5);
        // Through the base unit: one mile is 5280 feet.
        Assert.Equal(5280, UnitConverter.ConvertValue(1.0, Unit.Mile, Unit.Feet), 6);
        Assert.Equal(2.47105, UnitConverter.ConvertValue(1.0, Unit.Hectares, Unit.Acres), 5);
        // A null value passes through as null instead of throwing.
        Assert.Null(UnitConverter.ConvertValue((double?)null, Unit.Meter, Unit.Feet));
        // A length cannot become an area, so this conversion throws.
        Assert.Throws<InvalidOperationException>(() => UnitConverter.ConvertValue(1.0, Unit.Meter, Unit.SquareMeters));
    }

    [Fact]
    public void Dynamic_display_picks_the_unit_by_size_and_a_chosen_unit_is_kept()
    {
        Assert.Equal("12.50 m", new GeoDistance(12.5).ToString(UnitSystem.Metric));
        // In the dynamic display, 1500 m switches to kilometres, and 1609.344 m shows as one mile
        // in the imperial system.
        Assert.Equal("1.50 km", new GeoDistance(1500).ToString(UnitSystem.Metric));
        Assert.Equal("1.00 mi", new GeoDistance(1609.344).ToString(UnitSystem.Imperial));
        // The Meter preference keeps metres even at 1500, adds thousands grouping and puts the
        // prefix first.
        Assert.Equal("d: 1,500.00 m", new GeoDistance(1500).GetDistanceDisplayValue(UnitPreferenceDistance.Meter, UnitSystem.Metric, "d: "));
        // 20000 m² is shown as 2 hectares.
        Assert.Equal("2.00 ha", new Area(20000).GetAreaDisplayValue(UnitPreferenceArea.Dynamic, UnitSystem.Metric, string.Empty));
    }

    [Fact]
    public void A_unit_preference_survives_the_settings_text_and_no_text_gives_none()
    {
        var stored = new UnitPreference(UnitPreferenceDistance.Meter, UnitPreferenceArea.Dynamic).Serialize();

        var read = UnitPreference.Deserialize(stored);

        Assert.Equal(UnitPreferenceDistance.Meter, read.UnitPreferenceDistance);
        Assert.Equal(UnitPreferenceArea.Dynamic, read.UnitPreferenceArea);
        // Empty text gives no preference at all rather than default values.
        Assert.Null(UnitPreference.Deserialize(""));
    }
}
