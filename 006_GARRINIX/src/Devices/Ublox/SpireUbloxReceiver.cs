using GARRINIX.Devices.Configurations;
using LorroMex.IO;
using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// The Spire receiver, a u-blox receiver with its own update rate, SBAS, correction source and
    /// reset pages.
    /// </summary>
    public class SpireUbloxReceiver : UbloxReceiver
    {
        public SpireUbloxReceiver(ILogger logger, ISocketProvider socketProvider) : base(logger, socketProvider)
        {
        }

        public override string ReceiverName => "Spire";

        protected override ReceiverConfiguration CreateUpdateRateConfiguration() => new SpireUpdateRateConfiguration();

        protected override ReceiverConfiguration CreateSbasConfiguration() => new SbasSettingsConfiguration();

        protected override ReceiverConfiguration CreateSbasUsageConfiguration() => new CorrectionSourceConfiguration();

        protected override ReceiverConfiguration CreateResetConfiguration() => new SpireResetConfiguration();
    }
}
