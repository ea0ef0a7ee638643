/*
 * Picks a parameter's description text from a multi-binding. values[0] is the parameter's own
 * description, values[1] an optional item count and values[2] an optional parent description.
 * Entries that are missing or of the wrong type keep defaults: a count of 1 and an empty parent
 * text.
 */
using System.Globalization;
using System.Windows.Data;

namespace Galsanex.Wpf.Views.Configuration
{
    /// <summary>
    /// Returns the parameter description, falling back to the parent description when the grid holds a single item
    /// </summary>
    internal class ConfigurationParameterDescriptionConverter : IMultiValueConverter
    {
        public object? Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string? _parentParameterDescription = string.Empty;
            int _gridItemCount = 1;
            string? _parameterDescription;

            if (values == null || values.Length <= 0)
                return null;

            _parameterDescription = values[0] as string;
            if (values.Length >= 2)
            {
                _gridItemCount = values[1] as int? ?? 1;
            }
            if (values.Length >= 3)
            {
                _parentParameterDescription = values[2] as string;
            }

            var _label = _parameterDescription;

            // The parent text is used only when the own text is null or empty and the count is
            // exactly 1. For example, ("", 2, "Port") returns "", while ("", 1, "Port") returns
            // "Port".
            if (string.IsNullOrEmpty(_label) && _gridItemCount == 1)
                _label = _parentParameterDescription;

            return _label;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
