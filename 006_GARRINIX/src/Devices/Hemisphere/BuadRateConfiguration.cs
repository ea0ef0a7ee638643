/*
 * Lets the user read and change the serial baud rate of a HemisphereReceiver through a single
 * BaudRateParameter. Refresh and Save first obtain a JSHOW configuration through
 * GetJShowActiveConfigurationCommand, which resends the query when the cached one is missing or
 * expired. They then pull the rate out with JshowCommand.GetBaudRate. Save writes only when the
 * selected rate differs from the reported one, and afterwards marks the receiver's cached
 * configuration expired.
 */
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere.PELNERO;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GARRINIX.Devices.Hemisphere
{
    class BuadRateConfiguration : ReceiverConfiguration
    {
        public BuadRateConfiguration() : base(HemisphereConfigurations.BaudRate)
        {
            DisplayName = Properties.Resources.BaudRate;
            Parameters.Add(new BaudRateParameter(this));
            Description = "Change Baud Rate for Serial Port only.";
        }

        private static BaudRate GetCurrentRate(JshowCommand configurationForPort, IGnssReceiver receiver)
        {
            // A missing or expired configuration gives Unspecified, which BaudRateParameter never
            // lists, so Save treats any selected rate as different and sends it.
            if (configurationForPort == null || configurationForPort.Expired)
                return BaudRate.Unspecified;
            var responses = configurationForPort.Response;
            var hemisphere = receiver as HemisphereReceiver;

            return JshowCommand.GetBaudRate(responses, hemisphere);
        }

        public override async Task Refresh(IGnssReceiver receiver)
        {
            var configurationForPort = await GetJShowActiveConfigurationCommand(receiver);
            if(configurationForPort == null || configurationForPort.Expired)
            {
                receiver.Logger.Error("Failed to refresh baud rate");
                return;
            }

            var rate = GetCurrentRate(configurationForPort, receiver);

            // The constructor adds exactly one parameter, so the first one is the
            // BaudRateParameter.
            var parameter = (BaudRateParameter)Parameters.First();
            // If the reported rate isn't among the eligible items, such as Unspecified or B4800,
            // no item matches and the previous selection is kept.
            foreach (var r in parameter.AvailableItems)
            {
                if ((BaudRate)r.Item == rate)
                {
                    parameter.SelectedItem = r;
                    return;
                }
            }
        }

        public override async Task Save(IGnssReceiver receiver)
        {

            var hemisphere = receiver as HemisphereReceiver;
            var configurationForPort = await GetJShowActiveConfigurationCommand(receiver).ConfigureAwait(false);
            var current = GetCurrentRate(configurationForPort, receiver);

            var parameter = (BaudRateParameter)Parameters.First();
            var newRate = (BaudRate)parameter.SelectedItem.Item;
            if(current != newRate)
            {
                // When the connected port itself is being configured, UpdateBaudRate is used; for
                // any other port a JBaud command goes through SendConfigurationCommand.
                if (hemisphere.IsConfiguringConnectedPort)
                    await hemisphere.UpdateBaudRate(newRate).ConfigureAwait(false);
                else
                    await hemisphere.SendConfigurationCommand(HemisphereCommands.JBaud.AtRate(newRate)).ConfigureAwait(false);
                // The cached configuration still holds the old baud rate, so it is expired after
                // the change.
                hemisphere.ExpireActiveConfiguration();
            }
            else
            {
                receiver.Logger.DebugFormatted("The baud rate is already set at {0}", current);
            }
        }

        private async Task<JshowCommand> GetJShowActiveConfigurationCommand(IGnssReceiver receiver)
        {
            var configurationForPort = await ((HemisphereReceiver)receiver).GetValidActiveConfiguration().ConfigureAwait(false);
            // A null or expired configuration is refreshed by sending that same command, or
            // HemisphereCommands.Jshow when there is none, and the command object is returned once
            // the send completes.
            if (configurationForPort == null || configurationForPort.Expired)
            {
                configurationForPort ??= HemisphereCommands.Jshow;
                try
                {
                    await receiver.SendCommand(configurationForPort).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Send failures are logged and returned as null, which Refresh reports as an
                    // error and Save turns into Unspecified.
                    receiver.Logger.Error("Failed to get port information", e);
                    return null;
                }
            }
            return configurationForPort;
        }
    }
}
