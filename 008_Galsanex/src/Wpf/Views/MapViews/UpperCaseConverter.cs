/*
 * One-way binding converter that upper-cases strings using the binding's culture; values that are
 * not strings pass through unchanged.
 */
using System.Globalization;
using System.Windows.Data;

namespace Galsanex.Wpf.Views.MapViews;

public sealed class UpperCaseConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string s) return value;
        return s.ToUpper(culture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
