using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.CoordinateSystems;
using GARRINIX.Devices;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using ProjNet.CoordinateSystems;
using Xunit;

namespace Galsanex.Tests.Devices;

public class GeolocationManagerTests
{
    /// <summary>WGS 84 and WGS 84 / UTM zone 10N, the two systems the test transforms between.</summary>
    private sealed class UtmDirectory : ISpatialReferenceDirectory
    {
        public ICoordinateSystemsCache LocalCache => null!;
        public Task<CoordinateSystem> LookupCoordinateSystem(int srid, SpatialReferenceAuthority type = SpatialReferenceAuthority.Epsg) =>
            Task.FromResult<CoordinateSystem>(srid == 32610
                ? ProjectedCoordinateSystem.WGS84_UTM(10, true)
                : GeographicCoordinateSystem.WGS84);
    }

    [Fact]
    public async Task Listening_gives_transformed_positions_and_the_watchdog_invalidates_a_silent_receiver()
    {
        var logger = new TestLogger();
        var device = new GnssReceiverStandIn(StandInKind.PlainNmea, 45.5, -122.25);
        await using var receiver = new NmeaGnssReceiver(logger);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));
        var manager = new GeoLocationManager(logger);
        await manager.EnableProvider(new GnssReceiverGeoLocator(receiver));
        var transform = new SpatialCoordinateTransformGeolocationManagerDecorator(manager, new UtmDirectory(), logger);
        await transform.SpatialServices.UpdateTargetSrid(32610);
        var watchdog = new WatchdogGeolocationManagerDecorator(transform, logger);
        var positions = new ConcurrentQueue<GnssPosition>();
        watchdog.PositionChanged += (_, e) => positions.Enqueue(e.Position);

        Assert.True(await watchdog.StartListeningAsync(TimeSpan.Zero, 0));
        var position = await watchdog.GetPositionAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(FixQuality.DGPS, position.FixQuality);
        await Task.Delay(500);
        // positions are transformed in place to UTM 10N (45.5 N, 122.25 W)
        var projected = positions.Last();
        Assert.Equal(32610, projected.Srid);
        Assert.InRange(projected.X, 558_000, 559_000);
        Assert.InRange(projected.Y, 5_038_000, 5_040_000);

        device.EmitNmea = false;
        await Task.Delay(TimeSpan.FromSeconds(8));
        Assert.Equal(FixQuality.Invalid, watchdog.LastReceivedPosition.FixQuality);
        Assert.True(await watchdog.StopListeningAsync());
        Assert.False(watchdog.IsListening);
    }

    [Fact]
    public async Task A_position_asked_of_a_port_locator_not_listening_arrives_and_the_port_is_closed_again()
    {
        var device = new GnssReceiverStandIn(StandInKind.PlainNmea, 45.5, -122.25);
        var locator = new DataProviderGeoLocator(new SerialPortInfo { PortName = device.PortName }, new TestLogger(),
            _ => Task.FromResult<IGnssDataProvider>(new SerialPortGnssDataProvider(device, false)));

        var position = await locator.GetPositionAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(45.5, position.Latitude, 6);
        Assert.False(device.IsOpen);
        Assert.False(locator.IsListening);
    }
}
