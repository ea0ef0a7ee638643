/*
 * Holds named colors as compile-time string constants in #RRGGBB hex form, grouped into general
 * colors, Material UI colors and the app's own guide colors, for view models to pass to views as
 * color strings.
 */
namespace Galsanex.ViewModel;

/// <summary>
/// Because these are const, each value is copied into every referencing assembly at compile time,
/// so changing one takes effect there only after those assemblies are rebuilt.
/// </summary>
public static class ColorCodes
{
    public const string DarkTeal = "#004D40";
    public const string DarkOrchid = "#9932CC";
    public const string OrangeRed = "#FF4500";
    public const string DarkOrange = "#FF6D00";
    public const string Blue = "#0000FF";

    public const string Red = "#FF0000";

    public const string DarkSlateGray = "#2F4F4F";
    public const string DarkSlateBlue = "#483D8B";
    public const string LightBlue = "#1face3";
    public const string LimeGreen = "#32CD32";

    public const string Orange = "#FFAC00";

    //Material UI colors
    public const string DeepPurple = "#673AB7";
    public const string MaterialBlue = "#2196F3";
    public const string MaterialRed = "#F44336";
    public const string Green = "#4CAF50";
    public const string Teal = "#009688";
    public const string Amber = "#FFC107";
    public const string Yellow = "#FFEB3B";
    public const string White = "#FFFFFF";

    // Galsanex Colors Guide
    public const string JuniperOrange = "#CC6600";
    public const string ThemeGray = "#5f5f5f";
}
