/*
 * Wraps the receiver's BUILD query: the base class splits the reply into fields, and only field 0
 * is kept in Value, while any later field is reported as unhandled.
 */
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere.PELNERO
{
		public class BuildCommand : PelneroAsciiCommand
		{
				public BuildCommand () : base ("BUILD", "BUILD")
				{
				}

				public string Value { get; set; }

				protected override bool OnFieldParsed (string fieldData, int fieldIndex, ILogger logger)
				{
						if (fieldIndex == 0) {
								Value = fieldData;

								return true;
						}

						return false;
				}
		}
}
