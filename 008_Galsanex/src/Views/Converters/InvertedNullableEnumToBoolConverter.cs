using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galsanex.Views.Converters
{
    /// <summary>
    /// The opposite of <see cref="NullableEnumToBoolConverter"/>: true when the value differs from the parameter
    /// (without a parameter, true once the value is set).
    /// </summary>
    public class InvertedNullableEnumToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !Equals(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
