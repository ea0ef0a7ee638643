using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// Formats a slider bound (first value) with the slider's ValueFormat (second value), e.g. 100 with
    /// "{0:N0} %" gives "100 %". Without a format the number is shown as it is.
    /// </summary>
    public class SliderValueFormatConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length == 0 || values[0] == null)
                return null;
            var format = values.Length > 1 ? values[1] as string : null;
            return string.IsNullOrEmpty(format) ? System.Convert.ToString(values[0], culture) : string.Format(culture, format, values[0]);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
