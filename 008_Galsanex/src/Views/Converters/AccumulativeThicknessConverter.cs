/*
 * Sums any number of Thickness values side by side, for XAML multi-bindings and for direct calls
 * from code. Convert keeps only the bound values that are Thickness and starts the sum from a seed
 * taken from the converter parameter, while the public static overloads start from a given
 * Thickness. Every path resolves its seed through GetSeedMargin, so the seed is a Thickness, a
 * parsed non-empty string, or zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace Galsanex.Views.Converters
{
    public class AccumulativeThicknessConverter : IMultiValueConverter
    {
        /// <summary>
        /// Zero seed, used when no usable seed or parameter is supplied.
        /// </summary>
        static readonly Thickness NoMargin = new Thickness(0);
        static readonly ThicknessTypeConverter ThicknessConverter = new ThicknessTypeConverter();

        /// <summary>
        /// OfType drops values of any other type, including null from unresolved bindings, so they
        /// do not fail the conversion. Example: parameter "10" with bound values (5,0,5,0) and (1)
        /// gives (16,11,16,11).
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
            AggregateThickness(values.OfType<Thickness>(), parameter);

        /// <summary>
        /// Because the seed is typed Thickness, overload resolution picks the public Thickness-seed
        /// overload, not the private object-parameter one.
        /// </summary>
        public static Thickness AggregateThickness(params Thickness[] thicknesses) =>
            AggregateThickness(thicknesses, NoMargin);

        /// <summary>
        /// Aggregates (adds) the margins together.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This can be used for many other methods that combines multiple Thickness values, such as Padding + Margin:
        /// <code>
        /// var result = AccumulativeThicknessConverter.AggregateThickness(
        ///     item.Constraints.Padding,
        ///     item.Constraints.Margin);
        /// </code>
        /// </para>
        /// </remarks>
        /// <param name="margins">The margins to combine.</param>
        public static Thickness AggregateThickness(IEnumerable<Thickness> margins, Thickness seedMargin = default) =>
            margins.Aggregate(GetSeedMargin(seedMargin), (current, value) => new Thickness(
                current.Left + value.Left,
                current.Top + value.Top,
                current.Right + value.Right,
                current.Bottom + value.Bottom));

        static Thickness AggregateThickness(IEnumerable<Thickness> margins, object parameter) =>
            margins.Aggregate(GetSeedMargin(parameter), (current, value) => new Thickness(
                current.Left + value.Left,
                current.Top + value.Top,
                current.Right + value.Right,
                current.Bottom + value.Bottom));

        /// <summary>
        /// A Thickness is used as is. A non-empty string is parsed with the invariant culture.
        /// Anything else, including null, an empty string or a parse result that is not a
        /// Thickness, yields zero.
        /// </summary>
        static Thickness GetSeedMargin(object parameter) =>
            parameter switch
            {
                Thickness thickness
                => thickness,

                string parameterStr when !string.IsNullOrEmpty(parameterStr) && ThicknessConverter.ConvertFromInvariantString(parameterStr) is Thickness thickness
                => thickness,

                _ => NoMargin,
            };

        /// <summary>
        /// A sum cannot be split back into its parts, so the conversion only runs one way.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
