/*
 * GGA sentence command that only passes its identifier to JascCommand.
 */
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
	public class GgaCommand : JascCommand
	{
		public GgaCommand()
		: base(HemisphereNmeaSentences.Gga)
		{
		}
	}
}
