/*
 * Inverts a boolean for WPF visibility bindings; conversion back is not supported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Galsanex.Wpf.Views.MapViews;

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true collapses the element; false, null or any other value gives Visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
