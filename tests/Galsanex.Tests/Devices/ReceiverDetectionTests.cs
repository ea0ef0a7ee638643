/*
 * Checks how GnssReceiverHost detects a receiver on a port and keeps track of it.
 * DetectReceiverType tries the registered receiver types, creating them through ReceiverServices,
 * and a match becomes host.Current. A detection that finds nothing returns null and leaves the
 * current receiver as it was. The registration order that detection follows is checked through
 * RegisteredReceivers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Devices.Ublox;
using GARRINIX.Positioning;
using Xunit;

namespace Galsanex.Tests.Devices;

public class ReceiverDetectionTests
{
    [Theory]
    [InlineData(StandInKind.Hemisphere, typeof(HemisphereReceiver))]
    [InlineData(StandInKind.Ublox, typeof(UbloxReceiver))]
    [InlineData(StandInKind.PlainNmea, typeof(NmeaGnssReceiver))]
    public async Task DetectReceiverType_finds_the_receiver_on_the_port(StandInKind kind, Type expected)
    {
        var logger = new TestLogger();
        // ReceiverServices builds each candidate receiver with the test logger, standing in for
        // the app's container.
        var host = new GnssReceiverHost(new ReceiverServices(logger), logger);
        var provider = new SerialPortGnssDataProvider(new GnssReceiverStandIn(kind), false);

        // leaveEnabled keeps the receiver found running after detection, so it can be compared
        // with Current.
        var receiver = await host.DetectReceiverType(provider, leaveEnabled: true);

        Assert.IsType(expected, receiver);
        // The host keeps the exact instance it returned, not a copy of it.
        Assert.Same(receiver, host.Current);
        // Disposal is awaited explicitly because the host is created without await using.
        await host.DisposeAsync();
    }

    [Fact]
    public async Task A_detection_that_finds_nothing_on_an_open_port_keeps_the_current_receiver()
    {
        var logger = new TestLogger();
        var host = new GnssReceiverHost(new ReceiverServices(logger), logger);
        var receiver = await host.DetectReceiverType(new SerialPortGnssDataProvider(new GnssReceiverStandIn(StandInKind.Hemisphere), false), leaveEnabled: true);
        // With EmitNmea off this port stays silent, and enabling it beforehand makes it an already
        // open port with nothing on it.
        var silent = new SerialPortGnssDataProvider(new GnssReceiverStandIn(StandInKind.PlainNmea) { EmitNmea = false }, false);
        await silent.Enable();

        // Nothing answers on the silent port, so detection returns null.
        Assert.Null(await host.DetectReceiverType(silent, leaveEnabled: true));

        // A failed detection neither replaces nor disables the receiver that was already running.
        Assert.Same(receiver, host.Current);
        Assert.True(receiver.IsEnabled);
        await host.DisposeAsync();
    }

    [Fact]
    public async Task RegisteredReceivers_keeps_order_and_reports_added_hint()
    {
        var logger = new TestLogger();
        var host = new GnssReceiverHost(new ReceiverServices(logger), logger);

        // Registering a type that is already present only attaches the device-name hint.
        host.RegisterReceiver<UbloxReceiver>("^ublox");

        var registrations = host.RegisteredReceivers;
        // A type already registered keeps its place and only gains the hint.
        Assert.Equal(new[] { typeof(HemisphereReceiver), typeof(UbloxReceiver), typeof(NmeaGnssReceiver) },
            registrations.Select(r => r.ReceiverType));
        // The Hemisphere entry was registered without a hint, so its hint stays null.
        Assert.Null(registrations[0].DeviceNameHint);
        Assert.Equal("^ublox", registrations[1].DeviceNameHint?.ToString());
        await host.DisposeAsync();
    }
}
