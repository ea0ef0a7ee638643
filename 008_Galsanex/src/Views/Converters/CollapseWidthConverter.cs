using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galsanex.Views.Converters
{
    /// <summary>
    /// A column width: collapsed (0) while the bound flag is true, otherwise the width given as parameter.
    /// </summary>
    public class CollapseWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is true
                ? new GridLength(0)
                : new GridLength(System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
