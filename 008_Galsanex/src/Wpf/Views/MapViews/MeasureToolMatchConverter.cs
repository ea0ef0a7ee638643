namespace Galsanex.Wpf.Views.MapViews;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

/// <summary>True when a measure button's tool is the tool the session has selected, so the pressed state reads from bindings with nothing set imperatively; false while either side is still unset.</summary>
public sealed class MeasureToolMatchConverter : IMultiValueConverter
{
    /// <summary>
    /// Both unset checks are needed because two UnsetValue markers are equal to each other and
    /// would otherwise report a match before either binding resolves.
    /// </summary>
    public object? Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture) => values is { Length: 2 }
        && values[0] != DependencyProperty.UnsetValue
        && values[1] != DependencyProperty.UnsetValue
        && Equals(values[0], values[1]);

    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
