using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galsanex.Views.Converters
{
    /// <summary>
    /// True for null, false for any other value: the opposite of <see cref="NullToFalseConverter"/>.
    /// </summary>
    public class NullToTrueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The check box theme binds its indicators two-way; they never set the check.
            return Binding.DoNothing;
        }
    }
}
