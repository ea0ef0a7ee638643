using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Positioning;
using Xunit;

namespace Galsanex.Tests.Devices;

public class FirmwareUpdateTests
{
    [Fact]
    public async Task Update_sends_the_image_to_the_bootloader_over_YModem()
    {
        var logger = new TestLogger();
        var device = new GnssReceiverStandIn(StandInKind.Hemisphere);
        await using var receiver = new HemisphereReceiver(logger, null);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));
        var image = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();
        var progress = 0L;

        using var updater = new GeodeFirmwareUpdateHost(receiver);
        updater.ProgressChanged += (_, e) => progress = e.CurrentWork;
        await updater.Update(new MemoryStream(image), "/firmware/geode.bin");

        Assert.Equal("geode.bin", device.FirmwareName);
        Assert.Equal(image, device.Firmware);
        Assert.Equal(image.Length, progress);
        Assert.Contains("$JCONN,X", device.Commands);
    }
}
