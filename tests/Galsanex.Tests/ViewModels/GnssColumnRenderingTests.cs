/*
 * Builds a record whose point location carries a serialised GnssPosition, then renders single
 * exploded columns with GeoPointExplodedTraitDataRenderer under metric and imperial settings. The
 * constructor sets the invariant culture and Dispose restores the old one, so parsed and compared
 * numbers use a dot as the decimal point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using DorneBex.Core.Units;
using GARRINIX.Positioning;
using GARRINIX.Units;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Tests.Data;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;
using static Galsanex.Tests.Core.UserAccessServiceTests;
using Record = Galsanex.Storage.Model.Record;

namespace Galsanex.Tests.ViewModels;

/// <summary>
/// The GNSS columns a location field explodes into in reports and exports: lengths in metres or
/// feet and speed in km/h or mph by the unit system, other values as stored.
/// </summary>
public sealed class GnssColumnRenderingTests : IDisposable
{
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

    public GnssColumnRenderingTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    public void Dispose() => CultureInfo.CurrentCulture = _culture;

    /// <summary>
    /// Returns a function from column to display text. Each call creates a new renderer over the
    /// same record data, so the unit system chosen here applies to every column.
    /// </summary>
    private static Func<GeoPointExplodedIndexes, string> Columns(UnitSystem unitSystem)
    {
        // Latitude 41.25, longitude 12.5 and altitude 10, with speed 10 and geoid height 25.
        var position = new GnssPosition(41.25, 12.5, 10)
        {
            Speed = new Speed(10),
            FixType = FixType.ThreeDimensional,
            GeoidHeight = 25,
        };
        // The GeoJSON lists the point as longitude, latitude, altitude; the second string holds
        // the whole position as JSON.
        var value = new GeospatialValue("{\"type\":\"Point\",\"coordinates\":[12.5,41.25,10.0]}", JsonConvert.SerializeObject(position));
        var location = new Trait("Location", DataType.GeoSpatial, (int)GeoSpatialValueTypes.Point);
        var field = new RecordTypeTrait(new RecordType("Wells", 3, "#00FF00"), location);
        var data = new GeoSpatialTraitData(location, value);
        var record = new Record("Well 7", field.RecordType, new Dictionary<RecordTypeTrait, TraitDataBase> { [field] = data });

        // The renderers take the settings from the application's container.
        var ioc = DispatchProxy.Create<global::Mvvm.Core.IAppServiceContainer, ExportFormatsTests.Container>();
        ((ExportFormatsTests.Container)(object)ioc).Services = new() { [typeof(IAppSettings)] = Fake<IAppSettings>.Create(new Dictionary<string, object> { ["UnitSystem"] = unitSystem }) };
        var storage = new ProjectStorage(Fake<global::System.IApplication>.Create(new Dictionary<string, object> { ["Ioc"] = ioc }), null!, NullLogger.Instance);
        var recordData = new RecordData<GeoSpatialTraitData>(record, field, data, storage);
        return index => new GeoPointExplodedTraitDataRenderer(recordData, index, storage, NullLogger.Instance).DisplayValue;
    }

    [Fact]
    public void Heights_and_speed_follow_the_unit_system_and_other_values_are_shown_as_stored()
    {
        var metric = Columns(UnitSystem.Metric);
        var imperial = Columns(UnitSystem.Imperial);

        // Metric altitude 10 m is shown as stored. Imperial is 10 / 0.3048 = 32.808 ft.
        Assert.Equal("10", metric(GeoPointExplodedIndexes.Altitude));
        Assert.Equal(32.808, double.Parse(imperial(GeoPointExplodedIndexes.Altitude)), 3);
        // Geoid height 25 m gives 25 / 0.3048 = 82.021 ft.
        Assert.Equal(82.021, double.Parse(imperial(GeoPointExplodedIndexes.GeoidHeight)), 3);
        // Speed 10 is treated as metres per second: 10 × 3.6 = 36 km/h, and 36 / 1.609344 = 22.369
        // mph.
        Assert.Equal(36, double.Parse(metric(GeoPointExplodedIndexes.Speed)), 6);
        Assert.Equal(22.369, double.Parse(imperial(GeoPointExplodedIndexes.Speed)), 3);
        Assert.Equal("41.25", metric(GeoPointExplodedIndexes.Latitude));
        // Latitude and fix type ignore the unit system and show the stored number and the enum
        // name.
        Assert.Equal("ThreeDimensional", imperial(GeoPointExplodedIndexes.FixType));
    }
}
