/*
 * Negates the base converter, so a null value, a non-enum parameter or a mismatch all give true.
 */
#region

using System;
using System.Globalization;

#endregion

namespace Galsanex.Wpf.ValueConverters;

internal class InverseNullableEnumToBoolConverter : NullableEnumToBoolConverter
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        !(bool)base.Convert(value, targetType, parameter, culture);
}
