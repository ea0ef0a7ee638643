/*
 * Binding converter between a point and a MapControl location, swapping X/Y for longitude/latitude
 * in both directions.
 */
using System.Globalization;
using System.Windows.Data;
using GARRINIX.Geometry; using Galsanex.Data;
using MapControl;

namespace Galsanex.Wpf.Views.MapViews;

/// <summary>
/// Converts a Point2D to a MapControl.Location and back.
/// </summary>
public class PointToLocationCoverter : IValueConverter
{
    /// <summary>
    /// Y becomes latitude and X longitude, with no reprojection; any other value passes through
    /// unchanged.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Point2D p ? new Location(p.Y, p.X) : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Location l ? new Point2D(l.Longitude, l.Latitude) : value;
}
