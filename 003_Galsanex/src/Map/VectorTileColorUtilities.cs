/*
 * Converts map colours written as hex strings between "#RRGGBB" and "#AARRGGBB" forms, reads or
 * replaces their alpha byte, and derives a brighter highlight colour. The highlight path parses
 * the hex into a Color, moves it to HSL, raises saturation and lightness, and converts back
 * through HslToRgb and HueToRgb. The transparency helpers work purely on string length and
 * position, treating a 9-character value as having a two-digit alpha after the '#'.
 */
using System;
using System.Drawing;

namespace Galsanex.Map;

public static class VectorTileColorUtilities
{
    public static string GetHighlightColor(string hexColor)
    {
        hexColor = hexColor.TrimStart('#');
        // An 8-digit value is taken as AARRGGBB, so the alpha pair is dropped and only the RGB
        // digits are parsed.
        if (hexColor.Length == 8)
        {
            hexColor = hexColor.Substring(2);
        }

        int r = Convert.ToInt32(hexColor.Substring(0, 2), 16);
        int g = Convert.ToInt32(hexColor.Substring(2, 2), 16);
        int b = Convert.ToInt32(hexColor.Substring(4, 2), 16);

        Color color = Color.FromArgb(255, r, g, b);
        return GetHighlightColor(color);
    }

    /// <summary>
    /// Traced for pure red #FF0000: HSL (0, 1, 0.5) becomes (0, 1, 0.65), which converts back to
    /// about #FF4C4C. The byte casts in HslToRgb truncate rather than round.
    /// </summary>
    public static string GetHighlightColor(this Color color)
    {
        // Convert RGB to HSL
        RgbToHsl(color.R, color.G, color.B, out double h, out double s, out double l);

        // Increase saturation and lightness
        s = Math.Min(1.0, s + 0.3); // Increase saturation by 30%
        // Lightness is capped at 0.9 rather than 1.0, so a highlight never turns fully white.
        l = Math.Min(0.9, l + 0.15); // Increase lightness by 15%

        // Convert back to RGB
        var (r, g, b) = HslToRgb(h, s, l);

        // Return hex color with full opacity
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    public static string GetColorWithTransparency(string colorHex, double transparency)
    {
        // Math.Round uses banker's rounding, so 0.5 gives 127.5, which becomes 128, written as
        // "80".
        int opacityValue = (int)Math.Round(transparency * 255);
        string opacityHex = opacityValue.ToString("X2");
        // The alpha pair goes before the RGB digits, so the result is #AARRGGBB. Any alpha already
        // present in colorHex is stripped first.
        return $"#{opacityHex}{GetColorWithoutTransparency(colorHex).Substring(1)}";
    }

    public static string GetColorWithDefaultTransparency(string colorHex)
    {
        // Length 9 means an existing alpha pair sits after the '#' and is skipped. Any other
        // length is assumed to be "#RRGGBB".
        return "#55" + colorHex.Substring(colorHex.Length == 9 ? 3 : 1);
    }

    public static string GetColorWithoutTransparency(string colorHex)
    {
        return "#" + colorHex.Substring(colorHex.Length == 9 ? 3 : 1);
    }

    public static double GetColorTransparency(string colorHex)
    {
        // Without an alpha pair the colour counts as fully opaque.
        if (colorHex.Length != 9)
        {
            return 1;
        }
        int opacity = int.Parse(colorHex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
        // For example, "#80..." gives 128 / 255, about 0.502.
        return ((double)opacity) / 255;
    }

    private static void RgbToHsl(byte r, byte g, byte b, out double h, out double s, out double l)
    {
        double rNorm = r / 255.0;
        double gNorm = g / 255.0;
        double bNorm = b / 255.0;

        double max = Math.Max(Math.Max(rNorm, gNorm), bNorm);
        double min = Math.Min(Math.Min(rNorm, gNorm), bNorm);
        // The start value is the lightness. Hue and saturation are overwritten below unless the
        // colour is grey.
        h = s = l = (max + min) / 2;

        if (max == min)
        {
            h = s = 0; // achromatic
        }
        else
        {
            double d = max - min;
            // Saturation is divided by a different denominator above and below mid-lightness,
            // which keeps it within 0 to 1.
            s = l > 0.5 ? d / (2 - max - min) : d / (max + min);

            if (max == rNorm)
            {
                // Red as maximum puts hue in sector 0. Adding 6 when green is below blue wraps a
                // negative hue up to the 5–6 range.
                h = (gNorm - bNorm) / d + (gNorm < bNorm ? 6 : 0);
            }
            else if (max == gNorm)
            {
                h = (bNorm - rNorm) / d + 2;
            }
            else
            {
                h = (rNorm - gNorm) / d + 4;
            }

            // Dividing by 6 maps the six hue sectors onto 0 to 1, the range HueToRgb expects.
            h /= 6;
        }
    }

    private static (byte r, byte g, byte b) HslToRgb(double h, double s, double l)
    {
        double r, g, b;

        if (s == 0)
        {
            r = g = b = l; // achromatic
        }
        else
        {
            // q and p are the upper and lower channel bounds for this lightness and saturation.
            // Each channel is interpolated between them by hue.
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            // Red and blue sample the hue a third of a turn ahead of and behind green.
            r = HueToRgb(p, q, h + 1.0 / 3.0);
            g = HueToRgb(p, q, h);
            b = HueToRgb(p, q, h - 1.0 / 3.0);
        }

        return ((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }

    private static double HueToRgb(double p, double q, double t)
    {
        // Wraps the offset hue back into 0 to 1 after the ±1/3 shifts.
        if (t < 0) t += 1;
        if (t > 1) t -= 1;
        // The rising ramp from p to q; the falling ramp is two branches below.
        if (t < 1.0 / 6.0) return p + (q - p) * 6 * t;
        if (t < 1.0 / 2.0) return q;
        if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6;
        return p;
    }
}
