namespace Galsanex.Wpf;

/// <summary>
/// Groups of the hardware models the app tells apart.
/// </summary>
public static class JuniperHardwareTypeExtensions
{
    /// <summary>
    /// Any Mesa tablet.
    /// </summary>
    public static bool IsMesa(this JuniperHardwareType type) => type != JuniperHardwareType.Undefined;

    /// <summary>
    /// The Mesa handhelds (2, 3 and 4), not the larger Mesa Pro.
    /// </summary>
    public static bool IsMesaHandheld(this JuniperHardwareType type) =>
        type is JuniperHardwareType.Mesa2 or JuniperHardwareType.Mesa3 or JuniperHardwareType.Mesa4;
}
