/*
 * Exposes a settings entry whose only parameter is a button pair with a confirmation caption and
 * text. Restore sends a CFG-CFG reset and then, on a UbloxReceiver, reapplies fixed defaults.
 * Those defaults are NMEA rates, navigation settings, port settings and satellite-system blocks
 * chosen by the detected model. Only the version poll's result is inspected; every other send's
 * result is ignored. Order matters: the common settings are saved, the model's satellite-system
 * command follows, and ConfigureDefaults saves once more. Refresh and Save complete without
 * contacting the receiver.
 */
using System.Threading.Tasks;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
    public class ResetReceiverConfiguration : ReceiverConfiguration
    {
        public ResetReceiverConfiguration() : base(UbloxConfigurationKeys.ResetReceiver)
        {
            DisplayName = Resources.ReceiverReset;
            Description = Resources.FactoryResetDescription;
            // The restore button runs OnJuniperFactoryReset, and the cancel button runs OnCancel,
            // which sends nothing.
            Parameters.Add(new ButtonConfigurationParameter(
                Resources.ResetReceiver,
                ButtonConfigurationParameter.New(OnJuniperFactoryReset, Resources.RestoreDefaults),
                ButtonConfigurationParameter.New(OnCancel, Resources.Cancel))
            {
                ConfirmMessageCaption = Resources.ReceiverReset,
                ConfirmMessageText = Resources.Reset_Receiver_Prompt
            });
        }

        /// <summary>
        /// A version poll that gets no accepted reply leaves the type Unknown, which falls back to
        /// the M8N defaults. Only a detected M8T gets its own block list.
        /// </summary>
        public static async Task ConfigureDefaults(UbloxReceiver receiver)
        {
            var command = new PollRecieverVersionCommand();
            var receiverType = UbloxReceiverType.Unknown;
            var responseRecieved = await receiver.SendCommandWithSilentFailure(command);
            if (responseRecieved)
            {
                receiverType = command.ReceiverType;
            }
            switch (receiverType)
            {
                case UbloxReceiverType.M8N:
                    await ConfigureDefaultM8N(receiver).ConfigureAwait(false);
                    break;
                case UbloxReceiverType.M8T:
                    await ConfigureDefaultM8T(receiver).ConfigureAwait(false);
                    break;
                case UbloxReceiverType.Unknown:
                default:
                    await ConfigureDefaultM8N(receiver).ConfigureAwait(false);
                    break;
            }

            // save again so the satellite system configuration is stored too
            await receiver.SendCommandWithSilentFailure(new SaveConfigCommand()).ConfigureAwait(false);
        }
        /// <summary>
        /// Sends five satellite-system blocks with 32 as the first argument: ids 0, 1, 5 and 6 are
        /// enabled and id 3 is disabled.
        /// </summary>
        private static async Task ConfigureDefaultM8N(UbloxReceiver receiver)
        {
            await ConfigureM8Common(receiver).ConfigureAwait(false);
            // ConfigureM8Common saves before this runs, so the satellite system configuration here
            // is sent after that save; ConfigureDefaults saves again afterwards to store it.
            await receiver.SendCommandWithSilentFailure(new GnssSystemConfigurationCommand(
                32,
                new GnssSystemConfigBlock(0, 8, 16, true, 1),
                new GnssSystemConfigBlock(1, 1, 3, true, 1),
                new GnssSystemConfigBlock(3, 8, 16, false, 1),
                new GnssSystemConfigBlock(5, 0, 3, true, 1),
                new GnssSystemConfigBlock(6, 8, 14, true, 1))).ConfigureAwait(false);
        }
        private static async Task ConfigureDefaultM8T(UbloxReceiver receiver)
        {
            await ConfigureM8Common(receiver).ConfigureAwait(false);
            // Differs from the M8N list by an extra disabled block with id 4, and by a last
            // argument of 5 instead of 1 for id 5.
            await receiver.SendCommandWithSilentFailure(new GnssSystemConfigurationCommand(
                32,
                new GnssSystemConfigBlock(0, 8, 16, true, 1),
                new GnssSystemConfigBlock(1, 1, 3, true, 1),
                new GnssSystemConfigBlock(3, 8, 16, false, 1),
                new GnssSystemConfigBlock(4, 0, 8, false, 3),
                new GnssSystemConfigBlock(5, 0, 3, true, 5),
                new GnssSystemConfigBlock(6, 8, 14, true, 1))).ConfigureAwait(false);
        }

        /// <summary>
        /// This is the shared first stage for both models. Its closing save covers the NMEA rates,
        /// navigation settings and port settings, and runs before the model-specific
        /// satellite-system command.
        /// </summary>
        private static async Task ConfigureM8Common(UbloxReceiver receiver)
        {
            // set nmea defaults
            await SetDefaultNmeaRates(receiver).ConfigureAwait(false);

            // set the default nav5 stuff
            await SetDefaultNavigationEngineSettings(receiver).ConfigureAwait(false);

            await receiver.SendCommandWithSilentFailure(new SetPortConfigCommand(1, 0, null, 115200, 0, 0));

            // do a save now
            await receiver.SendCommandWithSilentFailure(new SaveConfigCommand()).ConfigureAwait(false);
        }

        /// <summary>
        /// The reset is sent to any IGnssReceiver, but defaults are reapplied only when it is a
        /// UbloxReceiver. Other receivers get just the reset.
        /// </summary>
        private static async Task OnJuniperFactoryReset(IGnssReceiver receiver)
        {
            // sends reset and confirms defaults
            await receiver.SendCommandWithSilentFailure(new ResetDefaultsCommand()).ConfigureAwait(false);
            if (receiver is UbloxReceiver)
            {
                await ConfigureDefaults((UbloxReceiver)receiver).ConfigureAwait(false);
            }
        }

        private static async Task SetDefaultNavigationEngineSettings(UbloxReceiver receiver)
        {
            // Selects the pedestrian platform and automatic 2D/3D fixing. The remaining numbers
            // are passed to the command as fixed defaults.
            await receiver.SendCommandWithSilentFailure(new NavigationEngineSettingsCommand(
                UbloxPlatform.Pedestrian,
                PositionFixingMode.Auto2D3D,
                0,
                10000,
                5,
                250,
                250,
                100,                
                300,
                20,
                60,
                0,
                0,
                1,
                UbloxUtcStandard.Unspecified)).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets each of nine NMEA messages to rate value 1, one awaited command per message, in the
        /// listed order.
        /// </summary>
        private static async Task SetDefaultNmeaRates(UbloxReceiver receiver)
        {
            await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Gga, 1)).ConfigureAwait(false);
            await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Gll, 1)).ConfigureAwait(false);
            await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Gsa, 1)).ConfigureAwait(false);
            await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Gsv, 1)).ConfigureAwait(false);
            await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Rmc, 1)).ConfigureAwait(false);
            await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Vtg, 1)).ConfigureAwait(false);
            await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Gst, 1)).ConfigureAwait(false);
            await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Zda, 1)).ConfigureAwait(false);
            await receiver.SendCommandWithSilentFailure(new SetMessageRateCommand(UbloxNmeaMessages.Gns, 1)).ConfigureAwait(false);
        }

        /// <summary>
        /// Completes at once without contacting the receiver; Save below does the same.
        /// </summary>
        public override Task Refresh(IGnssReceiver receiver)
        {
            return Task.CompletedTask;
        }

        public override Task Save(IGnssReceiver receiver)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Awaits an already completed task, so cancelling finishes immediately and sends nothing.
        /// </summary>
        private async Task OnCancel(IGnssReceiver receiver)
        {
            await Task.FromResult(true);
        }
    }
}
