/*
 * Builds and parses JDIFFX differential-correction commands for a Hemisphere receiver. The query
 * form parses the reply field by field. The two set forms carry one or more correction sources and
 * expect only the "$>" prompt within five seconds. Each reply field is read as a
 * CorrectionSourceType name and routed by the command's message type, either into a list
 * (AVAILABLE, EXCLUDE, INCLUDE) or into a single property (SOURCE, TYPE). Static lists group
 * sources for callers, and AutoSources is derived from AllSources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class JDiffXCommand : HemisphereAsciiCommand
    {
        private JDiffXCommandTypes _message;
        private const string commandIdBase = "JDIFFX";
        
        public CorrectionSourceType DifferentialSource { get; set; }
        
        public CorrectionSourceType DifferentialType { get; set; }
        
        
        /// <summary>
        /// Gives the identifier the constructors also pass to the base: SOURCE yields
        /// "JDIFFX,SOURCE".
        /// </summary>
        public static string CreateCommandId(JDiffXCommandTypes message)
        {
            return string.Format("{0},{1}", commandIdBase, message);
        }

        public List<CorrectionSourceType> AvailableDifferentialTypes = new List<CorrectionSourceType>();
        
        private List<CorrectionSourceType> ExcludeDifferentialTypes = new List<CorrectionSourceType>();
        public List<CorrectionSourceType> IncludeDifferentialTypes = new List<CorrectionSourceType>();
        /// <summary>
        /// Query form: the reply is parsed field by field, and a non-null fixedResponse replaces
        /// the expected reply.
        /// </summary>
        public JDiffXCommand(JDiffXCommandTypes message, string fixedResponse = null) : 
            base("JDIFFX," + message, "$JDIFFX," + message + "\r\n")
        {
            if (fixedResponse != null)
            {
                FixedResponse = fixedResponse;
            }
            _message = message;
        }
        
        /// <summary>
        /// For example, SOURCE with SBAS sends "$JDIFFX,SOURCE,SBAS\r\n".
        /// </summary>
        public JDiffXCommand(JDiffXCommandTypes message, CorrectionSourceType correctionSourceType) : 
            base("JDIFFX," + message, "$JDIFFX," + message + "," + correctionSourceType + "\r\n")
        {
            _message = message;
            
            // No response expected from device. Using fixed response as "$>" to avoid timeout.
            FixedResponse = "$>" + "\r\n";
            Timeout = new TimeSpan(0, 0, 5);
        }

        /// <summary>
        /// Sources are joined with commas, so INCLUDE with SBAS and ATLAS sends
        /// "$JDIFFX,INCLUDE,SBAS,ATLAS\r\n". An empty list leaves a trailing comma after the
        /// message.
        /// </summary>
        public JDiffXCommand(JDiffXCommandTypes message, List<CorrectionSourceType> correctionSourceTypes) :
            base("JDIFFX," + message, "$JDIFFX," + message + "," + string.Join(",", correctionSourceTypes) + "\r\n")
        {
            _message = message;

            // No response expected from device. Using fixed response as "$>" to avoid timeout.
            FixedResponse = "$>" + "\r\n";
            Timeout = new TimeSpan(0, 0, 5);
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            // A field that is not a CorrectionSourceType name is skipped and returns true, so it
            // reaches neither a list nor a property; the name match is case-sensitive.
            if (!Enum.TryParse(fieldData, out CorrectionSourceType source))
            {
                return true;
            }

            switch (_message)
            {
                case JDiffXCommandTypes.AVAILABLE:
                    return ParseAvailableData(source, fieldIndex);
                case JDiffXCommandTypes.EXCLUDE:
                    return ParseExcludeData(source, fieldIndex);
                case JDiffXCommandTypes.INCLUDE:
                    return ParseIncludeData(source, fieldIndex);
                case JDiffXCommandTypes.SOURCE:
                    return ParseSourceData(source, fieldIndex);
                case JDiffXCommandTypes.TYPE:
                    return ParseTypeData(source, fieldIndex);
                default:
                    // A message type without a parser here throws, so a new JDiffXCommandTypes
                    // member needs its own case.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private bool ParseAvailableData(CorrectionSourceType correctionSource, int fieldIndex)
        {
            // The first field clears the list, so each reply replaces the earlier contents instead
            // of appending to them.
            if (fieldIndex == 0)
            {
                AvailableDifferentialTypes.Clear();
            }

            AvailableDifferentialTypes.Add(correctionSource);
            return true;
        }

        private bool ParseExcludeData(CorrectionSourceType correctionSource, int fieldIndex)
        {
            if (fieldIndex == 0)
            {
                ExcludeDifferentialTypes.Clear();
            }

            ExcludeDifferentialTypes.Add(correctionSource);
            return true;
        }

        private bool ParseIncludeData(CorrectionSourceType correctionSource, int fieldIndex)
        {
            if (fieldIndex == 0)
            {
                IncludeDifferentialTypes.Clear();
            }

            IncludeDifferentialTypes.Add(correctionSource);
            return true;

        }

        private bool ParseSourceData(CorrectionSourceType correctionSource, int fieldIndex)
        {
            // Only the first field is taken; any later field returns false and leaves
            // DifferentialSource unchanged.
            if (fieldIndex == 0)
            {
                DifferentialSource = correctionSource;
                return true;
            }

            return false;

        }

        private bool ParseTypeData(CorrectionSourceType correctionSource, int fieldIndex)
        {
            if (fieldIndex == 0)
            {
                DifferentialType = correctionSource;
                return true;
            }

            return false;

        }

        /// <summary>
        /// Holds every enum member except None, NTRIP_CONNECTING, NTRIP and ALL, built once when
        /// the type is first used. Static initializers run in textual order, so AutoSources must
        /// stay below this declaration; above it, AutoSources would read a null AllSources and type
        /// initialization would fail.
        /// </summary>
        public static List<CorrectionSourceType> AllSources = Enum.GetValues(typeof(CorrectionSourceType))
            .Cast<CorrectionSourceType>()
            .Where(x => x != CorrectionSourceType.None
                        && x != CorrectionSourceType.NTRIP_CONNECTING
                        && x != CorrectionSourceType.NTRIP
                        && x != CorrectionSourceType.ALL).ToList();


        /// <summary>
        /// These are fixed groupings that do not follow changes to the enum; ARTK appears both in
        /// NtripSources and in AtlasSources.
        /// </summary>
        public static List<CorrectionSourceType> SbasSources = new List<CorrectionSourceType>()
        { CorrectionSourceType.SBAS };
        public static List<CorrectionSourceType> NtripSources = new List<CorrectionSourceType>()
        {
            CorrectionSourceType.RTCM2, 
            CorrectionSourceType.RTCM3, 
            CorrectionSourceType.CMR, 
            CorrectionSourceType.ROX, 
            CorrectionSourceType.RTCM_23, 
            CorrectionSourceType.ARTK
        };

        /// <summary> Automatic = all except QZS-CLAS and B2B.</summary>
        public static List<CorrectionSourceType> AutoSources = AllSources
            .Where(x => x != CorrectionSourceType.QZSCLAS
                        && x != CorrectionSourceType.B2BPPP)
            .ToList();


        public static List<CorrectionSourceType> AtlasSources = new List<CorrectionSourceType>()
        {
            CorrectionSourceType.ARTK,
            CorrectionSourceType.ATLAS
        };
    }
}
