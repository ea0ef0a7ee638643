/*
 * ZDA sentence command that only passes its identifier to JascCommand.
 */
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
	public class ZdaCommand : JascCommand
	{
		public ZdaCommand()
		: base(HemisphereNmeaSentences.Zda)
		{
		}
	}
}
