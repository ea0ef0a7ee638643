using LorroMex.IO;
using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// The Valo receiver, driven as a u-blox receiver.
    /// </summary>
    public class ValoReceiver : UbloxReceiver
    {
        public ValoReceiver(ILogger logger, ISocketProvider socketProvider) : base(logger, socketProvider)
        {
        }

        public override string ReceiverName => "Valo";
    }
}
