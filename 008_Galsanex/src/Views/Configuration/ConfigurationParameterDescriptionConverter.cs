/*
 * Two multi-value converters build a label from positional binding values: the parameter name, or
 * the subnational name when the name is empty and the subnational count is exactly 1. The
 * display-name variant also marks required parameters with a trailing asterisk, and returns null
 * when a disabled flag is true or no text remains. Values past the end of the array keep their
 * defaults, so the order of bindings decides meaning.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galsanex.Views.Configuration
{
    internal class ConfigurationParameterDescriptionConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var subnationalName  = string.Empty;
            int subnationalCount = 1;
            if (values == null || values.Length <= 0)
                return null;

            var name = values[0] as string;
            if ( values.Length >= 2 )
                subnationalCount = values[1] as int? ?? 1;

            if ( values.Length >= 3 )
                subnationalName = values[2] as string;

            var displayName = name;
            if (string.IsNullOrEmpty(displayName) && subnationalCount == 1)
                displayName = subnationalName;

            // The result can be null or empty, because neither the name nor the fallback is
            // checked.
            return displayName;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    internal class ConfigurationParameterDisplayNameConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var subnationalName  = string.Empty;

            int subnationalCount = 1;
            bool isRequired      = false;

            if (values == null || values.Length <= 0)
                return null;

            var name = values[0] as string;

            if ( values.Length >= 2 )
                isRequired = values[1] as bool? ?? false;

            if (values.Length >= 3)
                subnationalCount = values[2] as int? ?? 1;

            if ( values.Length >= 4 )
                subnationalName = values[3] as string;

            if ( values.Length >= 5 )
            {
                // Only a boxed true hides the label; null or a non-bool value leaves it shown.
                var  isDisabled = values[4] as bool?;
                if (isDisabled.GetValueOrDefault())
                    return null;
            }

            var displayName = name;
            if (string.IsNullOrEmpty(displayName) && subnationalCount == 1)
                displayName = subnationalName;

            // Returning null here, rather than an empty string, also keeps an asterisk from
            // showing on its own.
            if (string.IsNullOrEmpty(displayName))
                return null;

            // For example, ("Depth", true) gives "Depth*".
            return isRequired ? displayName + "*" : displayName;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
