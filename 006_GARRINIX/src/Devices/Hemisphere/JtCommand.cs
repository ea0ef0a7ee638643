/*
 * Sends "$JT" and reads its reply. Field 0 is parsed as a GpsEngine, falling back to the enum
 * default if it doesn't parse. Every later field overwrites GpsMode, so the last field wins.
 */
using System;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
	public class JtCommand : HemisphereAsciiCommand
	{
		public const string Id = "JT";
		public JtCommand()
			: base(Id, $"${Id}\r\n")
		{
		}

		public GpsEngine GpsEngine { get; set; }
		public string GpsMode { get; set; }

		protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
		{
			if (fieldIndex == 0)
			{
				Enum.TryParse(fieldData, out GpsEngine engine);
				GpsEngine = engine;
				return true;
			}

			GpsMode = fieldData;
			return true;
		}
	}
}
