/*
 * Wraps the JDIFF command. With no suffix it queries the receiver's differential correction
 * setting; with a suffix it sends that suffix and expects a bare acknowledgement. Reply fields are
 * parsed into the requested and the active correction source.
 */
using System;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    public class JDiffCommand : HemisphereAsciiCommand
    {
        public const string Id = "JDIFF";
        private const int SourceIndex = 0;
        private const int TypeIndex = 1;
        
        public JDiffCommand() : base("JDIFF", $"$JDIFF\r\n")
        {
        }

        public JDiffCommand(string message) : base("JDIFF" + message, $"$JDIFF{message}\r\n")
        {
            FixedResponse = "$>\r\n";
        }
        public CorrectionSourceType ActiveCorrectionSource { get;private set; }
        public CorrectionSourceType RequestedCorrectionSource { get; private set; }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            switch (fieldIndex)
            {
                case SourceIndex:
                    // Field 0 is the requested source and field 1 is the source in use; any
                    // further fields are rejected.
                    RequestedCorrectionSource = ParseFieldDataToCorrectionSourceType(fieldData);
                    return true;
                case TypeIndex:
                    ActiveCorrectionSource = ParseFieldDataToCorrectionSourceType(fieldData);
                    return true;
                default: return false;
            }
        }

        private static CorrectionSourceType ParseFieldDataToCorrectionSourceType(string fieldData)
        {
            // Enum.TryParse is case-sensitive here and also accepts numeric text. Names it cannot
            // match, apart from the special case below, become None.
            if (!Enum.TryParse(fieldData, out CorrectionSourceType value))
            {
                return fieldData switch // this is here due a bug in Windows20Line that sends out LBAND rather than ATLAS
                {
                    "LBAND" => CorrectionSourceType.ATLAS,
                    _ => CorrectionSourceType.None
                };
            }

            return value;
        }
    }
}
