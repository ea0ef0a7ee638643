using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galsanex.Views.Converters
{
    /// <summary>
    /// True when a number (a count, a search level) is greater than 1; false for anything else.
    /// </summary>
    public class GreaterThan1Converter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is IConvertible number && !(value is string) && number.ToDouble(culture) > 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
