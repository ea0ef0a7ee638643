using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galsanex.Views.Converters
{
    /// <summary>
    /// The dash pattern of a line style for a shape's StrokeDashArray (in stroke widths), after the
    /// dashes the map draws: Dashed 3-1, Dotted 1-2, DashDotted 3-1.5-1-1.5; Solid and anything else
    /// draw a solid line.
    /// </summary>
    public class ScreenGeometryStrokeDashArrayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value)
            {
                case StrokeStyle.Dashed:
                case StrokeStyle.Dash:
                    return new DoubleCollection { 3, 1 };
                case StrokeStyle.Dotted:
                    return new DoubleCollection { 1, 2 };
                case StrokeStyle.DashDotted:
                case StrokeStyle.DotDash:
                    return new DoubleCollection { 3, 1.5, 1, 1.5 };
                default:
                    return new DoubleCollection();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
