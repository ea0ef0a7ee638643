using LorroMex.IO;
using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// The GNSS expansion pack of the Archer handheld, a u-blox receiver.
    /// </summary>
    public class ArcherGnssExpansionReceiver : UbloxReceiver
    {
        public ArcherGnssExpansionReceiver(ILogger logger, ISocketProvider socketProvider) : base(logger, socketProvider)
        {
        }

        public override string ReceiverName => "Archer GNSS Expansion";
    }
}
