using System.Collections.Generic;
using System.Linq;

namespace GARRINIX.Nmea
{
    /// <summary>
    /// The satellites of one receiver cycle: those used in the fix (from the GSA sentences) and
    /// those in view (from the GSV sentences of every constellation).
    /// </summary>
    public sealed class GnssSatelliteInfo
    {
        public GnssSatelliteInfo(IReadOnlyList<NmeaStringGsa> gsa, IReadOnlyList<NmeaStringGsv> gsv)
        {
            SatellitesInFix = gsa.SelectMany(s => s.SatellitesInUse).Distinct().ToList();
            SatellitesInView = gsv.SelectMany(s => s.SatellitesInView).ToList();

            // Each constellation's GSV sentences carry its own in-view count: sum one per talker.
            var countsPerTalker = gsv
                .Where(s => s.NumberOfSatellitesInView.HasValue)
                .GroupBy(s => s.RawString.GetComponents().Talker.ToString())
                .Select(g => g.Max(s => s.NumberOfSatellitesInView.Value))
                .ToList();
            NumberOfSatellitesInView = countsPerTalker.Count > 0 ? countsPerTalker.Sum() : null;
        }

        /// <summary>
        /// PRNs of the satellites used in the fix.
        /// </summary>
        public IReadOnlyList<int> SatellitesInFix { get; }

        public IReadOnlyList<Satellite> SatellitesInView { get; }

        /// <summary>
        /// Null when no GSV sentence gave a count.
        /// </summary>
        public int? NumberOfSatellitesInView { get; }
    }
}
