/*
 * GSV sentence command that only passes its identifier to JascCommand.
 */
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
	public class GsvCommand : JascCommand
	{
		public GsvCommand()
		: base(HemisphereNmeaSentences.Gsv)
		{
		}
	}
}
