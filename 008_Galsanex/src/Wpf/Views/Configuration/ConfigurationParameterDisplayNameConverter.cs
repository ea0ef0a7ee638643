/*
 * Builds the label for a parameter editor from a multi-binding. The values are, in order: name,
 * parent read-only flag, item count, parent name, and a hide flag. Entries that are absent or of
 * the wrong type keep their defaults.
 */
using System.Globalization;
using System.Windows.Data;

namespace Galsanex.Wpf.Views.Configuration
{
    /// <summary>
    /// Builds the parameter label displayed with the ConfigurationParameterEditor
    /// </summary>
    internal class ConfigurationParameterDisplayNameConverter : IMultiValueConverter
    {
        public object? Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string? _parentParameterName = string.Empty;
            int _gridItemCount = 1;
            bool _isParentReadonly = false;
            if (values == null || values.Length <= 0)
                return null;
            var _parameterName = values[0] as string;
            if (values.Length >= 2)
                _isParentReadonly = values[1] as bool? ?? false;
            if (values.Length >= 3)
                _gridItemCount = values[2] as int? ?? 1;
            if (values.Length >= 4)
            {
                _parentParameterName = values[3] as string;
            }
            // A true fifth value hides the label entirely, before any fallback is tried.
            if (values.Length >= 5 && (values[4] as bool? ?? false))
                return null;

            var _label = _parameterName;

            // As with the description, the parent name fills in only for a single item. An empty
            // result becomes null rather than "".
            if (string.IsNullOrEmpty(_label) && _gridItemCount == 1)
                _label = _parentParameterName;

            if (string.IsNullOrEmpty(_label))
                return null;
            // A read-only parent marks the label with a trailing asterisk, so "Baud" becomes
            // "Baud*".
            return _isParentReadonly ? _label + "*" : _label;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
