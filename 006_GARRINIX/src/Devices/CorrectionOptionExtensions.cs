/*
 * Labels a CorrectionOption with its enum member name.
 */
namespace GARRINIX.Devices;

public static class CorrectionOptionExtensions
{
    public static string ToDisplayString(this CorrectionOption option)
    {
        return option.ToString();
    }
}
