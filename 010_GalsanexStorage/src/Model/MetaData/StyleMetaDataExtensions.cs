/*
 * Converts style settings to display text and drawing values: a stored line style becomes a
 * StrokeStyle, enum options get labels, and size and thickness options map to numbers. Each switch
 * throws ArgumentOutOfRangeException for a value it does not list.
 */
using System;

namespace Galsanex.Storage.Model.MetaData;

public static class StyleMetaDataExtensions
{
    public static StrokeStyle GetLineStyle(this StyleMetaData styleMetaData, StrokeStyle fallbackStyle = StrokeStyle.Solid)
    {
        // A missing line style, or a stored number not defined in StrokeStyle, yields
        // fallbackStyle, which is Solid unless the caller passes another.
        if (!styleMetaData.LineStyle.HasValue || !Enum.IsDefined(typeof(StrokeStyle), styleMetaData.LineStyle.Value))
        {
            return fallbackStyle;
        }
        return (StrokeStyle)Enum.ToObject(typeof(StrokeStyle), styleMetaData.LineStyle.Value);
    }

    public static string ToDisplayText(this StrokeStyle lineStyle)
    {
        switch (lineStyle)
        {
            case StrokeStyle.Solid:
                return "Solid";

            case StrokeStyle.Dashed:
                return "Dashed";

            case StrokeStyle.Dotted:
                return "Dotted";

            case StrokeStyle.DotDash:
                return "Dot-Dash";

            case StrokeStyle.DashDotted:
                return "Dash-Dotted";

            case StrokeStyle.Dash:
                return "Dash";

            default:
                throw new ArgumentOutOfRangeException(nameof(lineStyle), lineStyle, null);
        }
    }

    public static string ToDisplayText(this ScaleSizeOption option)
    {
        switch (option)
        {
            case ScaleSizeOption.Automatic:
                return "Automatic";

            case ScaleSizeOption.Normal:
                return "Normal";

            case ScaleSizeOption.ExtraSmall:
                return "Extra Small";

            case ScaleSizeOption.Small:
                return "Small";

            case ScaleSizeOption.Large:
                return "Large";

            case ScaleSizeOption.ExtraLarge:
                return "Extra Large";

            default:
                throw new ArgumentOutOfRangeException(nameof(option), option, null);
        }
    }

    public static string ToDisplayText(this StrokeThicknessOption option)
    {
        // Unlike the other labels, this uses the enum member name unchanged.
        return option.ToString();
    }

    /// <summary>
    /// Returns a multiplier on the drawn size; for example, Large gives 1.5, so a 20-unit image
    /// draws at 30.
    /// </summary>
    public static double ToScaleRatio(this ScaleSizeOption option)
    {
        switch (option)
        {
            // Automatic draws the image at its own size.
            case ScaleSizeOption.Automatic:
            case ScaleSizeOption.Normal:
                return 1;

            case ScaleSizeOption.ExtraSmall:
                return 0.55;

            case ScaleSizeOption.Small:
                return 0.75;

            case ScaleSizeOption.Large:
                return 1.5;

            case ScaleSizeOption.ExtraLarge:
                return 2;

            default:
                throw new ArgumentOutOfRangeException(nameof(option), option, null);
        }
    }

    public static double? ToStrokeThickness(this StrokeThicknessOption option)
    {
        switch (option)
        {
            // None maps to null, the unset value of the nullable StrokeThickness property, rather
            // than to a zero thickness.
            case StrokeThicknessOption.None:
                return null;

            case StrokeThicknessOption.Thin:
                return 1;

            case StrokeThicknessOption.MediumThin:
                return 1.25;

            case StrokeThicknessOption.Medium:
                return 1.75;

            case StrokeThicknessOption.Thick:
                return 3.5;

            default:
                throw new ArgumentOutOfRangeException(nameof(option), option, null);
        }
    }
}
