using System;
using System.Linq;
using Xamarin.Forms;

namespace Galsanex.Views.Converters
{
    /// <summary>
    /// Provides a converter that will take <see cref="Thickness" /> objects and add them together.
    /// </summary>
    public class AccumulativeMarginConverter : IMultiValueConverter
    {
        /// <summary>
        /// A zero-value <see cref="Thickness" /> object.
        /// </summary>
        private static readonly Thickness NoMargin = new Thickness(0);

        /// <summary>
        /// An instance of <see cref="ThicknessTypeConverter" /> that will convert string values to <see cref="Thickness" /> objects.
        /// </summary>
        private static readonly ThicknessTypeConverter ThicknessConverter = new ThicknessTypeConverter();

        /// <summary>
        /// Gets a new <see cref="Thickness" /> object for one or more other thicknesses.
        /// </summary>
        /// <param name="values">The values to convert.</param>
        /// <param name="targetType">The target type to convert to.</param>
        /// <param name="parameter">A converter parameter.</param>
        /// <param name="culture">The current culture.</param>
        /// <returns>A new <see cref="Thickness" /> object that represents the sum of all supplied <see cref="Thickness" /> objects.</returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A Thickness parameter is used as given. A non-empty string is parsed with the
            // invariant culture, ignoring the culture argument. A null, empty or other parameter
            // starts the sum at zero.
            var initialValue = parameter switch
            {
                Thickness marginValue => marginValue,
                string valueString when !string.IsNullOrEmpty(valueString) => ThicknessConverter.ConvertFromInvariantString(valueString) is Thickness thicknessValue ? thicknessValue : NoMargin,
                _ => NoMargin,
            };

            // Only Thickness values are summed, so null or unset binding results add nothing, and
            // no values returns the start value. For example, parameter "5" with (10,0,10,0) and
            // (0,8,0,8) gives (15,13,15,13).
            return values.OfType<Thickness>().Aggregate(initialValue, (current, value) => new Thickness(current.Left + value.Left, current.Top + value.Top, current.Right + value.Right, current.Bottom + value.Bottom));
        }

        /// <summary>
        /// A backwards converter that's not supported.
        /// </summary>
        /// <param name="value">The value to convert back.</param>
        /// <param name="targetTypes">The target types.</param>
        /// <param name="parameter">A converter parameter.</param>
        /// <param name="culture">The current culture.</param>
        /// <returns>An array of objects that represent the input value.</returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
