using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Positioning;
using Xunit;

namespace Galsanex.Tests.Devices;

public class HemisphereConfigurationTests
{
    [Fact]
    public async Task Configurations_read_the_receiver_and_write_changes_as_commands()
    {
        var logger = new TestLogger();
        var device = new GnssReceiverStandIn(StandInKind.Hemisphere);
        await using var receiver = new HemisphereReceiver(logger, null);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));
        var configurations = ((IConfigurationManager)receiver).Container.AllConfigurations.ToList();
        foreach (var configuration in configurations)
            await configuration.Refresh(receiver);

        var mask = (NumericConfigurationParameter)receiver.GetConfiguration(HemisphereConfigurations.Mask).Parameters[0];
        Assert.Equal(5, mask.Value);
        mask.Value = 15;
        await receiver.GetConfiguration(HemisphereConfigurations.Mask).Save(receiver);
        Assert.Equal("15", device.Settings["JMASK"]);

        var updateRate = (UpdateRateConfiguration)receiver.GetConfiguration(HemisphereConfigurations.UpdateRate);
        var rate = (PickListConfigurationParameter)updateRate.Parameters[0];
        Assert.Equal(ReceiverUpdateRates.One, rate.SelectedItem.Item);
        rate.SelectedItem = rate.AvailableItems.First(i => (ReceiverUpdateRates)i.Item == ReceiverUpdateRates.Five);
        await updateRate.Save(receiver);
        Assert.Equal("GPGGA,5", device.Settings["JASC,GPGGA"]);

        var sbas = receiver.GetConfiguration(HemisphereConfigurations.SBAS);
        var sbasChoice = (PickListConfigurationParameter)sbas.Parameters[0];
        sbasChoice.SelectedItem = sbasChoice.AvailableItems.First(i => (SBAS)i.Item == SBAS.None);
        await sbas.Save(receiver);
        Assert.Contains(device.Commands, c => c.StartsWith("$JWAASPRN,"));
    }
}
