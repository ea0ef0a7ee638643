/*
 * Converts between AppIcon and its integer form for WPF bindings. Convert passes an AppIcon
 * through and casts an int to AppIcon. ConvertBack turns an AppIcon into its int. Any other value
 * goes back unchanged.
 */
using System.Globalization;
using System.Windows.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Custom converter because DorneBex.Mvvm.AppIcon is an Enum not an int
    /// </summary>
    public class AppIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is AppIcon appIcon)
            {
                return appIcon;
            }
            else if (value is int intValue)
            {
                // Enum casts do not validate, so an int outside the declared members still becomes
                // an AppIcon.
                return (AppIcon)intValue;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is AppIcon appIcon)
            {
                return (int)appIcon;
            }
            return value;
        }
    }
}
