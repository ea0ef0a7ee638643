/*
 * Maps each BatteryReportRate to a hertz string and to a display label, and maps a numeric hertz
 * value back to a rate using descending thresholds.
 */
using System;

namespace GARRINIX.Devices;

public static class BatteryReportRateExtensions
{
    /// <summary>
    /// Each string is the reciprocal of the period in seconds, e.g. a two-second rate gives 1/2 =
    /// .5; any value not listed throws ArgumentOutOfRangeException.
    /// </summary>
    public static string AsHzString(this BatteryReportRate rate)
    {
        return rate switch
        {
            BatteryReportRate.Disabled => "0",
            BatteryReportRate.OneSecond => "1",
            BatteryReportRate.TwoSecond => ".5",
            BatteryReportRate.FiveSecond => ".2",
            BatteryReportRate.TenSecond => ".1",
            BatteryReportRate.ThirtySecond => ".033333",
            BatteryReportRate.Minute => ".01666",
            _ => throw new ArgumentOutOfRangeException(nameof(rate), rate, null)
        };
    }

    public static BatteryReportRate FromHz(this double hz)
    {
        // Checks run from fastest to slowest, with each threshold just below that rate's hertz
        // value, e.g. 0.3 fails the first two tests and returns FiveSecond; the strings from
        // AsHzString map back to the same rate, e.g. .033333 passes 0.03 and gives ThirtySecond.
        if (hz > 0.9999) return BatteryReportRate.OneSecond;
        if (hz > 0.4999) return BatteryReportRate.TwoSecond;
        if (hz > 0.1999) return BatteryReportRate.FiveSecond;
        if (hz > 0.0999) return BatteryReportRate.TenSecond;
        if (hz > 0.03) return BatteryReportRate.ThirtySecond;
        if (hz > 0.01) return BatteryReportRate.Minute;
        // Zero, negative values, NaN and anything at or below 0.01 fall through to Disabled.
        return BatteryReportRate.Disabled;
    }

    public static string ToDisplayString(this BatteryReportRate rate)
    {
        return rate switch
        {
            BatteryReportRate.Disabled => "Disabled",
            BatteryReportRate.OneSecond => "One Second",
            BatteryReportRate.TwoSecond => "Two Seconds",
            BatteryReportRate.FiveSecond => "Five Seconds",
            BatteryReportRate.TenSecond => "Ten Seconds",
            BatteryReportRate.ThirtySecond => "Thirty Seconds",
            BatteryReportRate.Minute => "One Minute",
            _ => throw new ArgumentOutOfRangeException(nameof(rate), rate, null)
        };
    }
}
