using System.Drawing;
using System.Globalization;
using System.Windows.Data;

namespace Galsanex.Wpf;

/// <summary>
/// If a visual element scales a certail amount of the parent canvas or parent size,
/// this will convert a given Size (10 pixels, 25.5 inches, etc) into a that works with LayoutTransform.ScaleTransform to scale objects.
/// </summary>
public class ShapeScaleConverter : IValueConverter
{
    /// <summary>
    /// Multiplier used when a binding passes no ConverterParameter.
    /// </summary>
    public const double DefaultSize = 20;

    /// <summary>
    /// Pass in how many times, size should the visual element appear
    /// 1/sizes will be used as the scaled amount. *NOTE - I actually only test/use 20 so *20 = <see cref="DefaultSize"/>.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Example: value 1.5 with the default factor gives 30; ConvertBack divides by the same
        // factor, turning 30 back into 1.5.
        var sizes = parameter == null ? DefaultSize : System.Convert.ToDouble(parameter);
        if (value is double size)
            return size * sizes;
        // Non-double values pass through unchanged in both directions.
        return value;
    }

    /// <summary>
    /// Convert back from the size as it was scaled/positioned on the top canvas, back to the original size.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var sizes = parameter == null ? DefaultSize : System.Convert.ToDouble(parameter);
        if (value is double size)
            return size / sizes;
        return value;
    }
}
