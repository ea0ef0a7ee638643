/*
 * Builds a MON-GNSS command with class 0x0A, id 0x28 and an empty payload.
 */
using GARRINIX.Devices.Ublox.Ubx;

namespace GARRINIX.Devices.Ublox
{
	public class MonGnssCommand : UbloxCommand
	{
        public MonGnssCommand() : base("MON-GNSS", (byte) 0x0A, (byte) 0x28, (ushort) 0, new byte[0])
		{
		}
	}
}
