using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galsanex.Views.Converters
{
    /// <summary>
    /// Converts an input double to a thickness of that size on every side.
    /// </summary>
    public class DoubleToThicknessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // As for the bottom-only converter: only a boxed double is read, negatives clamp to 0.
            var val = (value as double?) ?? 0;
            val = Math.Max(val, 0);
            return new Thickness(val);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
