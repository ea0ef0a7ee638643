using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Collapses what shows a missing value: null or an empty text.
/// </summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is null || value is string { Length: 0 } ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// One-way only; writing back through this converter throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
