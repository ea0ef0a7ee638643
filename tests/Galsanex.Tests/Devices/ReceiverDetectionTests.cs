using System;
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
        var host = new GnssReceiverHost(new ReceiverServices(logger), logger);
        var provider = new SerialPortGnssDataProvider(new GnssReceiverStandIn(kind), false);

        var receiver = await host.DetectReceiverType(provider, leaveEnabled: true);

        Assert.IsType(expected, receiver);
        Assert.Same(receiver, host.Current);
        await host.DisposeAsync();
    }
}
