/*
 * Maps correction source types to the correction options they satisfy and to short display labels,
 * using the source lists that JDiffXCommand exposes.
 */
using System;
using System.Linq;

namespace GARRINIX.Devices.Hemisphere
{
    public static class CorrectionSourceTypeExtensions
    {
        /// <summary>
        /// The None option accepts any source, and SBAS also accepts any NTRIP source. An option
        /// outside the listed cases matches nothing.
        /// </summary>
        public static bool SatisfiesCorrectionOption(this CorrectionSourceType type, CorrectionOption option)
        {
            return option switch
            {
                CorrectionOption.None => true,
                CorrectionOption.Auto => JDiffXCommand.AutoSources.Contains(type),
                CorrectionOption.ATLAS => JDiffXCommand.AtlasSources.Contains(type),
                CorrectionOption.NTRIP => JDiffXCommand.NtripSources.Contains(type),
                CorrectionOption.SBAS => JDiffXCommand.SbasSources.Contains(type) || JDiffXCommand.NtripSources.Contains(type),
                _ => false
            };
        }

        public static string ToDisplayString(this CorrectionSourceType correctionSource)
        {
            // RTCM2, RTCM3 and RTCM_23 share one label, and any value not listed falls back to its
            // enum name.
            return correctionSource switch
            {
                CorrectionSourceType.RTCM2 or CorrectionSourceType.RTCM3 or CorrectionSourceType.RTCM_23 => "RTCM",
                CorrectionSourceType.ARTK => "RTK",
                CorrectionSourceType.ATLAS => "Atlas",
                CorrectionSourceType.BEIDOU => "BeiDou",
                CorrectionSourceType.ALL => "Auto",
                _ => correctionSource.ToString()
            };
        }
    }
}
