/*
 * Checks how NmeaGnssDevice turns the NMEA text sent by NmeaReceiverStandIn into positions,
 * satellite data and events, and how the parser reads single sentences. The device tests enable
 * the device, which starts the receiver's background loop emitting one epoch per interval. Events
 * raised on that loop are caught in TaskCompletionSource or ConcurrentQueue objects and awaited
 * with a ten second limit, after which WaitAsync throws and the test fails. The last three tests
 * call the parser directly on sentences built with WithChecksum.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using Xunit;

namespace Galsanex.Tests.Gnss;

public class NmeaPositionTests
{
    [Fact]
    public async Task A_device_that_was_never_enabled_disposes_without_error()
    {
        // Disposal is called without Enable ever being called, so it must cope with a receiver
        // loop that was never started.
        var device = new NmeaGnssDevice(new NmeaReceiverStandIn(), new TestLogger());

        await device.DisposeAsync();

        Assert.False(device.IsEnabled);
    }

    [Fact]
    public async Task A_receivers_NMEA_epoch_becomes_a_position_with_accuracy_fix_and_satellites()
    {
        var receiver = new NmeaReceiverStandIn { Latitude = 45.5, Longitude = -122.25, Altitude = 100, FixQuality = 4 };
        await using var device = new NmeaGnssDevice(receiver, new TestLogger());
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // receiver's loop thread when the handler sets the result.
        var received = new TaskCompletionSource<GnssPosition>(TaskCreationOptions.RunContinuationsAsynchronously);
        device.GnssPositionReceived += (_, e) =>
        {
            // Only a position that already carries an estimated horizontal error settles the task,
            // so the checks below see the GST values; TrySetResult ignores every later epoch.
            if (e.Position?.Accuracy?.EstimatedHorizontalError != null)
            {
                received.TrySetResult(e.Position);
            }
        };

        await device.Enable();
        var position = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await device.Disable();

        // The receiver writes 45.5 as 4530.0000000,N and -122.25 as 12215.0000000,W, so these
        // checks cover the degree-minute conversion back to degrees.
        Assert.Equal(45.5, position.Latitude, 6);
        Assert.Equal(-122.25, position.Longitude, 6);
        Assert.Equal(100, position.SeaLevelAltitude, 3);
        // GGA fix field 4 maps to RTK; the GSA mode 3 gives the three-dimensional fix.
        Assert.Equal(FixQuality.RTK, position.FixQuality);
        Assert.Equal(FixType.ThreeDimensional, position.FixType);
        Assert.Equal(8, position.SatellitesInFix);
        Assert.Equal(0.9, position.Accuracy.HorizontalDilution);
        // GST gives 0.012 m latitude and 0.016 m longitude error: 0.02 m horizontally.
        Assert.Equal(0.02, position.Accuracy.EstimatedHorizontalError!.Value, 3);
        // RMC gives 1.944 knots, about 1.944 × 0.5144 = 1.000 m/s, and VTG gives 3.600 km/h, also
        // 1.0 m/s.
        Assert.Equal(1.0, position.Speed!.Value.MetersPerSecond, 3);
        Assert.Equal(90.0, position.TrueHeading);
        // GSV announces 8 in view over two sentences of four satellites each, so both the count
        // and the list length come to 8.
        Assert.Equal(8, device.SatelliteInfo.NumberOfSatellitesInView);
        Assert.Equal(8, device.SatelliteInfo.SatellitesInView.Count);
    }

    [Fact]
    public async Task A_device_disabled_and_enabled_again_goes_on_giving_positions()
    {
        var receiver = new NmeaReceiverStandIn();
        await using var device = new NmeaGnssDevice(receiver, new TestLogger());
        await device.Enable();
        await device.Disable();

        var received = new TaskCompletionSource<GnssPosition>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached only after the first Disable, so the position it sees comes from
        // the second Enable.
        device.GnssPositionReceived += (_, e) => received.TrySetResult(e.Position);
        await device.Enable();
        var position = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await device.Disable();

        Assert.Equal(45.5, position.Latitude, 6);
    }

    [Fact]
    public async Task Disabling_a_device_raises_no_error()
    {
        await using var device = new NmeaGnssDevice(new NmeaReceiverStandIn(), new TestLogger());
        var errors = new ConcurrentQueue<GnssDeviceErrorEventArgs>();
        device.Error += (_, e) => errors.Enqueue(e);

        await device.Enable();
        await device.Disable();

        Assert.Empty(errors);
    }

    [Fact]
    public async Task An_epoch_without_a_position_sentence_keeps_the_last_position()
    {
        // With a one hour interval the loop emits epoch 0 at once and then sleeps, so only the
        // Emit calls below add data.
        var receiver = new NmeaReceiverStandIn { EpochInterval = TimeSpan.FromHours(1) };
        await using var device = new NmeaGnssDevice(receiver, new TestLogger());
        var positions = new ConcurrentQueue<GnssPosition>();
        var firstEpoch = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var moved = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        device.GgaReceived += (_, _) => firstEpoch.TrySetResult();
        device.GnssPositionReceived += (_, e) =>
        {
            positions.Enqueue(e.Position);
            // Only the GGA at 100004.00 has 4600.0000000,N, that is 46 degrees, so this fires once
            // the new fix is reported.
            if (e.Position?.Latitude > 45.9) moved.TrySetResult();
        };
        await device.Enable();
        await firstEpoch.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The epoch of 10:00:02 brings only its GST (its GGA and RMC are lost); 10:00:04 has a fix again.
        receiver.Emit(NmeaReceiverStandIn.WithChecksum("$GPGST,100002.00,0.5,0.02,0.01,45.0,0.012,0.016,0.030"));
        receiver.Emit(NmeaReceiverStandIn.WithChecksum("$GPGGA,100004.00,4600.0000000,N,12215.0000000,W,4,08,0.9,100.000,M,-19.6,M,1.0,0000"));
        receiver.Emit(NmeaReceiverStandIn.WithChecksum("$GPGST,100005.00,0.5,0.02,0.01,45.0,0.012,0.016,0.030"));
        await moved.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await device.Disable();

        Assert.DoesNotContain(null, positions);
        // One position from epoch 0 and one from the 46 degree GGA; the GST-only epoch and the
        // trailing GST add none.
        Assert.Equal(2, positions.Count);
    }

    [Fact]
    public void A_GGA_whose_time_has_four_fraction_digits_is_read()
    {
        // TrimEnd drops the CR LF that WithChecksum appends.
        var gga = NmeaReceiverStandIn.WithChecksum("$GPGGA,100001.1234,4530.0000000,N,12215.0000000,W,4,08,0.9,100.000,M,-19.6,M,1.0,0000").TrimEnd();

        Assert.True(NmeaString.TryParseString(new RawNmeaString(gga), out NmeaStringGga parsed));
        // The fraction .1234 s is expected as 123 ms, so the fourth digit does not reach the
        // milliseconds.
        Assert.Equal(new TimeSpan(0, 10, 0, 1, 123), parsed.UtcTime!.Value.TimeOfDay);
    }

    [Fact]
    public void A_VTG_gives_the_fix_quality_of_its_mode_indicator()
    {
        var vtg = NmeaReceiverStandIn.WithChecksum("$GPVTG,90.0,T,,M,1.944,N,3.600,K,D").TrimEnd();

        Assert.True(NmeaString.TryParseString(new RawNmeaString(vtg), out NmeaStringVtg parsed));
        Assert.Equal(3.6, parsed.MetricSpeed);
        // Mode indicator D in the last field gives DGPS; the empty magnetic course field does not
        // stop parsing.
        Assert.Equal(FixQuality.DGPS, parsed.FixQuality);
    }

    [Fact]
    public void Checksums_are_checked_and_fields_split_at_every_comma()
    {
        var good = NmeaReceiverStandIn.WithChecksum("$GPGGA,100001.00,4530.0000000,N,12215.0000000,W,4,08,0.9,100.000,M,-19.6,M,1.0,0000").TrimEnd();
        var damaged = good.Replace("4530.0", "4531.0");

        Assert.True(NmeaString.HasValidChecksum(good));
        Assert.False(NmeaString.HasValidChecksum(damaged));

        var fields = 0;
        // The text yields four fields, the empty leading and middle ones included, and their Index
        // runs 0 to 3 in order.
        foreach (var field in ",a,,b".AsSpan().Split(','))
        {
            Assert.Equal(fields++, field.Index);
        }

        Assert.Equal(4, fields);
    }
}
