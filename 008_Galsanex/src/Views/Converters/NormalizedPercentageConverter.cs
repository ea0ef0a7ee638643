/*
 * Scales a bound fraction by 100 for display and back again, rounding only on the way out.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galsanex.Views.Converters
{
    /// <summary>
    /// A fraction from 0 to 1 shown as a percentage from 0 to 100, rounded to RoundDigits; back again
    /// it divides by 100.
    /// </summary>
    public class NormalizedPercentageConverter : IValueConverter
    {
        public int RoundDigits { get; set; } = 2;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;
            // Example: 0.12345 gives 12.35 with the default two digits; a midpoint rounds to the
            // even digit by default.
            return Math.Round(System.Convert.ToDouble(value, culture) * 100d, RoundDigits);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;
            var fraction = System.Convert.ToDouble(value, culture) / 100d;
            var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
            // A nullable target is converted to its underlying type, so 50 bound to a double?
            // gives 0.5; an object target receives the plain double.
            return type == typeof(object) ? fraction : System.Convert.ChangeType(fraction, type, culture);
        }
    }
}
