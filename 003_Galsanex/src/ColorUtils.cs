/*
 * Converts hex color strings into ARGB channel values and computes sRGB relative luminance to
 * decide whether a light foreground color is needed for contrast. Hex parsing turns each character
 * into a nibble and duplicates nibbles for the short forms, while luminance linearizes each
 * channel before taking the weighted sum.
 */
using System;

namespace Galsanex;

public static class ColorUtils
{
    /// <summary>
    /// Luminance at or below this value counts as dark enough to need a light color.
    /// </summary>
    public const double LuminanceThreshold = 0.498;

    public static double GetLuminance(byte r, byte g, byte b)
    {
        return (Linearize(r / 255.0) * 0.2126) +
            (Linearize(g / 255.0) * 0.7152) +
            (Linearize(b / 255.0) * 0.0722);
    }

    public static double GetLuminance(double r, double g, double b)
    {
        // If every channel is at most 1.0 the input is read on the 0–1 scale, otherwise on the
        // 0–255 scale, so (1, 1, 1) is read as full white.
        if (r <= 1.0 && g <= 1.0 && b <= 1.0)
        {
            return (Linearize(r) * 0.2126) + (Linearize(g) * 0.7152) + (Linearize(b) * 0.0722);
        }
        return (Linearize(r / 255.0) * 0.2126) +
            (Linearize(g / 255.0) * 0.7152) +
            (Linearize(b / 255.0) * 0.0722);
    }

    public static bool NeedsLightColorForContrast(double r, double g, double b)
    {
        return GetLuminance(r, g, b) <= LuminanceThreshold;
    }

    public static bool NeedsLightColorForContrast(double luminance)
    {
        return luminance <= LuminanceThreshold;
    }

    private static double Linearize(double colorChannel)
    {
        // This is the piecewise sRGB transfer: small values use the linear segment and larger ones
        // the 2.4 power curve, so 1.0 maps to 1.0.
        if (colorChannel <= 0.04045)
        {
            return colorChannel / 12.92f;
        }
        return Math.Pow((colorChannel + 0.055) / 1.055, 2.4);
    }

    private static uint ToHex(char c)
    {
        uint result = c;

        if (result >= 0x30 && result <= 0x39)
        {
            return result - 0x30;
        }
        // Setting bit 0x20 folds 'A'-'F' onto 'a'-'f', and any character that is not a hex digit
        // yields 0.
        result |= 0x20;
        if (result >= 0x61 && result <= 0x66)
        {
            return result - 0x61 + 10;
        }
        return 0;
    }

    private static uint ToHexD(char c)
    {
        uint result = ToHex(c);
        // Duplicates the nibble for the short forms: for example, 'a' gives 0xA and then 0xAA =
        // 170.
        return (result << 4) | result;
    }

    public static (int? A, int R, int G, int B)? GetARGBFromHex(string? hex)
    {
        if (hex is null || hex.Length < 3)
        {
            return null;
        }

        // A leading '#' is skipped, and only 3, 4, 6 or 8 remaining digits match a case; any other
        // length returns null, so "#ab" gives null.
        var start = hex[0] == '#' ? 1 : 0;
        switch (hex.Length - start)
        {
            case 3: // #rgb (or rgb)
                {
                    uint r = ToHexD(hex[start++]);
                    uint g = ToHexD(hex[start++]);
                    uint b = ToHexD(hex[start]);
                    return (null, (int)r, (int)g, (int)b);
                }
            case 4: // #argb (or argb)
                {
                    uint a = ToHexD(hex[start++]);
                    uint r = ToHexD(hex[start++]);
                    uint g = ToHexD(hex[start++]);
                    uint b = ToHexD(hex[start]);
                    return ((int)a, (int)r, (int)g, (int)b);
                }
            case 6: // #rrggbb (or rrggbb)
                {
                    uint r = (ToHex(hex[start++]) << 4) | ToHex(hex[start++]);
                    uint g = (ToHex(hex[start++]) << 4) | ToHex(hex[start++]);
                    uint b = ToHex(hex[start++]) << 4 | ToHex(hex[start]);
                    return (null, (int)r, (int)g, (int)b);
                }
            case 8: // #aarrggbb (or aarrggbb)
                {
                    uint a = (ToHex(hex[start++]) << 4) | ToHex(hex[start++]);
                    uint r = (ToHex(hex[start++]) << 4) | ToHex(hex[start++]);
                    uint g = (ToHex(hex[start++]) << 4) | ToHex(hex[start++]);
                    uint b = ToHex(hex[start++]) << 4 | ToHex(hex[start]);
                    return ((int)a, (int)r, (int)g, (int)b);
                }
        }
        return null;
    }
}
