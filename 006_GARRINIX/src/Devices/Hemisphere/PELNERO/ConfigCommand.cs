/*
 * Builds a CFG query for a subcommand or, when a value is given, a set command: subcommand "X"
 * with value "Y" is sent as "CFG,X,Y". Only the query form expects a reply, and the reply's first
 * field is stored in Value.
 */
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere.PELNERO
{
		public class ConfigCommand : PelneroAsciiCommand
		{
				public ConfigCommand (string subcommand, string value = null) : base (
						$"CFG,{subcommand}", $"CFG,{subcommand}{(string.IsNullOrEmpty (value) ? "" : $",{value}")}")
				{
						HasReply = string.IsNullOrEmpty (value);
				}

				public string Value { get; set; }

				public string RawResponse { get; private set; }

				protected override bool OnFieldParsed (string fieldData, int fieldIndex, ILogger logger)
				{
						// Captured on every parsed field, before the index check, so the full
						// reply text is kept even when no field index is handled.
						RawResponse = GetResponseString ();

						if (fieldIndex == 0) {
								Value = fieldData;

								return true;
						}

						return false;
				}
		}
}
