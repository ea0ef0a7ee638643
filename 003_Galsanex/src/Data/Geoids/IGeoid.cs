/*
 * Describes a geoid model: its bounds, height unit, name, height lookup by coordinate, and
 * splitting into size-limited files.
 */
using DorneBex.Core.Units;

namespace Galsanex.Data.Geoids
{
    public interface IGeoid
    {
        Unit DataUnit { get; }
        double LatitudeMin { get; }
        double LatitudeMax { get; }
        double LongitudeMin { get; }
        double LongitudeMax { get; }
        string ModelName { get; }
        /// <summary>
        /// Implementations that don't override this report no reference system.
        /// </summary>
        int? ReferenceSrid => null;

        Task<double> EvaluateHeightAsync(double latitude, double longitude);

        Task<List<string>> SplitAsync(long maxFileSizeBytes, string outputDirectory, bool deleteOriginalGeoid);
    }
}
