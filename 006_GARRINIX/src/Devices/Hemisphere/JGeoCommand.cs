/*
 * Queries or sets JGEO and turns the reply into properties. Each field carries a label that is
 * removed by a fixed-length Substring, and the elevation and azimuth texts are rounded to whole
 * degrees.
 */
using System;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JGeoCommand : HemisphereAsciiCommand
    {
        private const string commandIdBase = "JGEO";

        public JGeoCommand() : base("JGEO", "$JGEO\r\n")
        {
        }

        public JGeoCommand(string message) : base("JGEO" + message, "JGEO" + message + "\r\n")
        {
        }

        public int Azimuth { get; private set; }
        public int Elevation { get; private set; }
        public string Longitude { get; private set; }
        public string WaasPrnNumber { get; private set; }
        public string FrequencyUsed { get; private set; }
        public string FrequencySent { get; private set; }
        public string FrequencyBaudRate { get; private set; }

        //55.14 Longitude = 9.48
        protected override bool OnFieldParsed(string fieldData,
            int fieldIndex,
            ILogger logger)
        {
            // Each field must be at least as long as its stripped label, or Substring throws.
            // Every index returns true, including indexes above 5.
            if (fieldIndex == 0)
            {
                FrequencySent = fieldData.Substring(5);
            }

            if (fieldIndex == 1)
            {
                FrequencyUsed = fieldData.Substring(5);
            }

            if (fieldIndex == 2)
            {
                // Field 2 holds either a baud rate or a PRN entry. The prefix test decides which
                // property is set, and the other property keeps its earlier value.
                if (fieldData.StartsWith("Baud="))
                {
                    FrequencyBaudRate = fieldData.Substring(5);
                }
                else
                {
                    WaasPrnNumber = fieldData.Substring(4);
                }
            }

            if (fieldIndex == 3)
            {
                //5.77 Longitude = 330.30
                Longitude = fieldData.Substring(4);
            }

            if (fieldIndex == 4)
            {
                // If TryParse fails, the out value is 0, so an unreadable elevation becomes 0
                // rather than an error; parsing follows the current culture.
                decimal elevationUnformatted;

                //32.83 Elevation =  37
                decimal.TryParse(fieldData.Substring(3), out elevationUnformatted);
                
                //round up or down
                Elevation = (int) Math.Round(elevationUnformatted);
            }

            if (fieldIndex == 5)
            {
                // Math.Round on a decimal rounds halves to the even neighbour: 259.5 gives 260,
                // and 260.5 also gives 260.
                decimal azimuthUnrounded;

                //Azimuth = 260
                decimal.TryParse(fieldData.Substring(3), out azimuthUnrounded);
                
                //round up or down
                Azimuth = (int)Math.Round(azimuthUnrounded);
            }

            return true;
        }
    }
}
