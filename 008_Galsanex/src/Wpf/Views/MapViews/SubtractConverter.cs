namespace Galsanex.Wpf.Views.MapViews;

using System;
using System.Globalization;
using System.Windows.Data;

/// <summary>
/// Subtracts the supplied constant from the bound numeric value, with a sensible floor so the
/// result is also always positive. Used to size the popovers that list elements inside their
/// panels via available height minus per-element chrome.
/// </summary>
public sealed class SubtractConverter : IValueConverter
{
    private const double MinimumPopoverHeight = 160;

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The invariant culture makes a parameter such as "48.5" parse the same under any UI
        // locale.
        if (value is double height && parameter is string raw
            && double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var delta))
        {
            // For example, 600 − 120 gives 480, but 200 − 120 gives 80, which is raised to the 160
            // floor.
            return Math.Max(MinimumPopoverHeight, height - delta);
        }

        // A non-double value or an unparsable parameter is passed through unchanged.
        return value;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
