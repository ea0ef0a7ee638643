/*
 * GLL sentence command that only passes its identifier to JascCommand.
 */
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
	public class GllCommand : JascCommand
	{
		public GllCommand()
		: base(HemisphereNmeaSentences.Gll)
		{
		}
	}
}
