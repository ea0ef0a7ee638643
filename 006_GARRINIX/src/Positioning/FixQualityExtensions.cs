namespace GARRINIX.Positioning;

public static class FixQualityExtensions
{
    /// <summary>
    /// The text shown for a fix quality; members without a case show their name.
    /// </summary>
    public static string ToDisplayString(this FixQuality fixQuality)
    {
        return fixQuality switch
        {
            FixQuality.RTK => "RTK Fixed",
            FixQuality.RTKFloat => "RTK Float",
            FixQuality.DeadReckoning => "Dead Reckoning",
            _ => fixQuality.ToString()
        };
    }
}
