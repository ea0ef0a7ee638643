/*
 * RMC sentence command that only passes its identifier to JascCommand.
 */
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
	public class RmcCommand : JascCommand
	{
		public RmcCommand()
		: base(HemisphereNmeaSentences.Rmc)
		{
		}
	}
}
