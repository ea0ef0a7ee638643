/*
 * GBS sentence command that only passes its identifier to JascCommand.
 */
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
	public class GbsCommand : JascCommand
	{
		public GbsCommand()
			: base(HemisphereNmeaSentences.Gbs)
		{
		}
	}
}
