/*
 * Collapses an element when the bound enum matches the parameter under the shared comparison and
 * shows it otherwise, including for null; ConvertBack throws, so bindings must be one-way.
 */
#region

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

#endregion

namespace Galsanex.Wpf.ValueConverters;

internal class InverseNullableEnumToVisibilityConverter : IValueConverter
{
    public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Enum valueEnum && NullableEnumToBoolConverter.CompareTwoEnums(valueEnum, parameter as Enum)
            ? Visibility.Collapsed
            : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
