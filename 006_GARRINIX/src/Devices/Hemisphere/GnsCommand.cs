/*
 * GNS sentence command that only passes its identifier to JascCommand.
 */
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
	public class GnsCommand : JascCommand
	{
		public GnsCommand()
			: base(HemisphereNmeaSentences.Gns)
		{
		}
	}
}
