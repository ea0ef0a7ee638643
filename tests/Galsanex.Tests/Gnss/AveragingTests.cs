/*
 * Tests GNSS position averaging from start to finish, plus a moving average of headings. A
 * receiver that alternates fix qualities feeds a GeoLocationManager, and a capture session from
 * that manager feeds GnssPositionAverager. The RTK-only filter decides which captured positions
 * count, so the average must land exactly on the RTK latitude. The listen, capture, complete,
 * dispose and stop steps run in that order.
 */
using System;
using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Xunit;

namespace Galsanex.Tests.Gnss;

public class AveragingTests
{
    [Fact]
    public async Task Averages_the_captured_positions_the_filter_accepts()
    {
        // Even epochs: RTK fixes at 45.0 N; odd epochs: autonomous fixes 0.001 degree further north.
        var receiver = new NmeaReceiverStandIn
        {
            EpochPosition = epoch => epoch % 2 == 0 ? (45.0, -122.0, 4) : (45.001, -122.0, 1)
        };
        var manager = new GeoLocationManager(new TestLogger());
        // The provider factory ignores the port it is given and always returns the same receiver.
        await manager.EnableProvider(new DataProviderGeoLocator(new SerialPortInfo { PortName = "stand-in" }, new TestLogger(), _ => Task.FromResult<IGnssDataProvider>(receiver)));
        Assert.True(await manager.StartListeningAsync(TimeSpan.Zero, 0));

        var averager = new GnssPositionAverager(await manager.StartCaptureSession(), new RtkOnlyFilter());
        // Polls until five positions have been collected. The assertion below shows that only
        // accepted positions are kept here.
        while (averager.Positions.Count < 5)
        {
            await Task.Delay(20);
        }

        var average = await averager.CompleteAveraging();
        averager.Dispose();
        await manager.StopListeningAsync();

        // The autonomous fixes at 45.001 were rejected, so they never pull the mean north.
        Assert.Equal(45.0, average.Latitude, 9);
        Assert.Equal(-122.0, average.Longitude, 9);
        Assert.All(averager.Positions, p => Assert.Equal(FixQuality.RTK, p.FixQuality));
    }

    [Fact]
    public void Headings_average_across_north()
    {
        var average = new GARRINIX.Units.AngularMovingAverage(3);
        average.AddAngle(350);
        average.AddAngle(10);
        // 350 and 10 average to 0 or 360 depending on wrap, so the result is taken modulo 360 and
        // rounded before it is compared.
        Assert.Equal(0, Math.Round(average.Average!.Value % 360, 9));

        // Past its capacity the oldest angle drops out.
        average.AddAngle(90);
        average.AddAngle(90);
        average.AddAngle(90);
        // With capacity 3 the window goes [350, 10, 90], then [10, 90, 90], then [90, 90, 90], so
        // the average is exactly 90.
        Assert.Equal(90.0, average.Average!.Value, 9);
    }

    /// <summary>
    /// Accepts a position only when its fix quality is RTK and rejects every other quality with a
    /// reason.
    /// </summary>
    private sealed class RtkOnlyFilter : IGnssPositionFilter
    {
        public GnssPositionFilterResult Filter(GnssPosition position) =>
            position.FixQuality == FixQuality.RTK ? GnssPositionFilterResult.Accepted : GnssPositionFilterResult.Reject("not RTK");
    }
}
