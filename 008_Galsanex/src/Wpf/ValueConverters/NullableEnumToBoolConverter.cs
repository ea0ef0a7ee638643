/*
 * Turns a possibly null enum into true when it matches the converter parameter; null values,
 * non-enum parameters and differing enum types give false.
 */
namespace Galsanex.Wpf.ValueConverters;

using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Data;


internal class NullableEnumToBoolConverter : IValueConverter
{
    public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Enum valueEnum && CompareTwoEnums(valueEnum, parameter as Enum);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// For a [Flags] enum the parameter must contain every bit of the value: with Read=1 and
    /// Write=2, Read against Read|Write is true, Write against Read is false, and a zero value
    /// always matches.
    /// </summary>
    internal static bool CompareTwoEnums(Enum valueToCheck, object referenceValue)
    {
        if (referenceValue is not Enum refEnum)
        {
            return false;
        }

        var valueType = valueToCheck.GetType();

        if (valueType != referenceValue.GetType())
        {
            return false;
        }

        // If values are marked as a binary value, use the HasFlag method to eval
        return valueType.GetTypeInfo().GetCustomAttribute<FlagsAttribute>() == null
            ? Equals(valueToCheck, referenceValue)
            : refEnum.HasFlag(valueToCheck);
    }
}
