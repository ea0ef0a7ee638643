/*
 * Turns a string into a foreground brush: orange when it equals "YES" in any letter case, dim gray
 * for anything else, including null and non-strings; the conversion is one-way.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Galsanex.Wpf.Views;

public class HideForegroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string strValue && strValue.ToUpperInvariant() == "YES")
        {
            return Brushes.Orange; // Set to orange when Hide is YES
        }
        return Brushes.DimGray; // Default to DimGray otherwise
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
