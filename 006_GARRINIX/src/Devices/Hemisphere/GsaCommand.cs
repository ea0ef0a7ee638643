/*
 * GSA sentence command that only passes its identifier to JascCommand.
 */
using LorroMex.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
	public class GsaCommand : JascCommand
	{
		public GsaCommand()
		: base(HemisphereNmeaSentences.Gsa)
		{
		}
	}
}
