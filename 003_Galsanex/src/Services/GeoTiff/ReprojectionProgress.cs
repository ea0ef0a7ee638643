using Galsanex.Diagnostics.Contracts;
using Galsanex.Properties;

namespace Galsanex.Services.GeoTiff;

/// <summary>
/// Represents progress during GeoTIFF reprojection operations.
/// </summary>
/// <param name="PercentComplete">Percentage of the operation completed (0-100).</param>
/// <param name="Status">Description of the current operation phase and progress.</param>
public record ReprojectionProgress([AtLeast(0), AtMost(100)] int PercentComplete, string Status)
{
    /// <summary>
    /// Creates progress information for the initial phase of reprojection.
    /// </summary>
    [Pure]
    public static ReprojectionProgress Starting => new(0, StringResources.Reprojection_Starting);

    /// <summary>
    /// Creates progress information for the completion phase.
    /// </summary>
    [Pure]
    public static ReprojectionProgress Complete => new(100, StringResources.Reprojection_Complete);

    /// <summary>
    /// Creates progress information for the processing phase with current/total information.
    /// </summary>
    /// <param name="currentStrip">The current strip being processed (1-based).</param>
    /// <param name="totalStrips">The total number of strips to process.</param>
    [Pure]
    public static ReprojectionProgress Processing(int currentStrip, int totalStrips)
    {
        // Integer division rounds down, e.g. strip 1 of 3 gives 33; strip equal to total gives
        // 100. A zero total gives 0, not a division by zero.
        var percent = totalStrips > 0 ? (currentStrip * 100) / totalStrips : 0;

        return new ReprojectionProgress(percent, string.Format(StringResources.GeoTiff_ProcessingStripFormat, currentStrip, totalStrips));
    }
}
