using GARRINIX.Devices.Configurations;
using LorroMex.IO;
using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// The Spire receiver, a u-blox receiver whose update rate is offered through
    /// <see cref="SpireUpdateRateConfiguration"/>.
    /// </summary>
    public class SpireUbloxReceiver : UbloxReceiver
    {
        public SpireUbloxReceiver(ILogger logger, ISocketProvider socketProvider) : base(logger, socketProvider)
        {
        }

        public override string ReceiverName => "Spire";

        protected override ReceiverConfiguration CreateUpdateRateConfiguration() => new SpireUpdateRateConfiguration();
    }
}
