using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Galsanex.Wpf;

/// <summary>
/// If a visual element scales a certail amount of the parent canvas or parent size,
/// this will convert a given Size (10 pixels, 25.5 inches, etc) into a that works with LayoutTransform.ScaleTransform to scale objects
/// This will create a margin
/// Pass in the first parameter for the number of sizes the shape should be (2x bigger or 0.3x, etc).
/// </summary>
public class ShapeMarginConverter : IValueConverter
{
    /// <summary>
    /// Pass in how many times, size should the visual element appear
    /// 1/sizes will be used as the scaled amount. *NOTE - I actually only test/use 20 so *20 = <see cref="ShapeScaleConverter.DefaultSize"/>.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null parameter falls back to ShapeScaleConverter.DefaultSize (20); any other value
        // must convert to double.
        var sizes = parameter == null ? ShapeScaleConverter.DefaultSize : System.Convert.ToDouble(parameter);
        if (value is double size)
        {
            // Negative margins equal to half the scaled size plus 6 shift the element up and left.
            // Example: size 1 with factor 20 gives 20, half is 10, so left and bottom margins are
            // -16.
            var orig = size * sizes;
            var bigger = orig / 2;
            return new Thickness(-bigger - 6, 0, 0, -bigger - 6);
        }
        return new Thickness(0);
    }

    /// <summary>
    /// Convert back from the size as it was scaled/positioned on the top canvas, back to the original size.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var sizes = parameter == null ? ShapeScaleConverter.DefaultSize : System.Convert.ToDouble(parameter);
        // ConvertBack only undoes the scaling factor and does not invert the margin; a factor of 0
        // would divide by zero.
        if (value is double size)
            return size / sizes;
        return value;
    }
}
