/*
 * VTG sentence command that only passes its identifier to JascCommand.
 */
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
	public class VtgCommand : JascCommand
	{
		public VtgCommand()
		: base(HemisphereNmeaSentences.Vtg)
		{
		}
	}
}
