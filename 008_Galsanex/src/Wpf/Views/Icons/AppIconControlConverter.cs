using System.Globalization;
using System.Windows.Data;
using Galsanex.Model;

namespace Galsanex.Wpf.Views.Icons;

/// <summary>
/// Turns an icon value (AppIcon, or its int) into the control that draws it, e.g. for a menu item's Icon.
/// </summary>
public class AppIconControlConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        AppIcon icon => AppIconView.GetIconControl(icon),
        int icon => AppIconView.GetIconControl((AppIcon)icon),
        _ => null
    };

    /// <summary>
    /// One way only: a control gives no value back.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
