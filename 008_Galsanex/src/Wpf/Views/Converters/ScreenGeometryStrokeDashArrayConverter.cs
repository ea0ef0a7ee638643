/*
 * Chooses one of three shared dash patterns by a line style number. The style metadata in the
 * second binding value takes precedence over the first value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Data;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Wpf.Views.Converters;

/// <summary>
/// Determines the stroke dash array for a screen map geometry object.
/// </summary>
public class ScreenGeometryStrokeDashArrayConverter : IMultiValueConverter
{
	/// <summary>
	/// These static collections are returned to every binding that gets this pattern. WPF measures
	/// dash and gap lengths in multiples of the stroke thickness, so [5, 5] draws dashes five
	/// thicknesses long.
	/// </summary>
	private static readonly DoubleCollection DashedLineStrokeArray = [5, 5];
	private static readonly DoubleCollection DotDashLineStrokeArray = [4, 2, 1, 2];
	private static readonly DoubleCollection DottedLineStrokeArray = [1.0, 4];
	
	public object? Convert(object?[]? values, Type targetType, object? parameter,
		CultureInfo culture)
	{
		if (values == null || values.Length == 0) return null;
		// An unset value in any slot yields null, leaving the dash array unset.
		if (values.Any(v => v == DependencyProperty.UnsetValue)) return null;
		
		int? lineStyle = null;
		
		if (values.Length == 2 && values[1] is StyleMetaData styleMetaData)
		{
			lineStyle = styleMetaData.LineStyle;
		}

		if (lineStyle == null && values[0] != DependencyProperty.UnsetValue)
		{
			switch (values[0])
			{
				// A StrokeStyle enum is read by its numeric value. Anything else goes through
				// Convert.ToInt32, so null becomes 0.
				case StrokeStyle strokeStyle:
					lineStyle = (int)strokeStyle;
					break;
				default:
					lineStyle = System.Convert.ToInt32(values[0]);
					break;
			}
		}

		if (lineStyle == null) return null;
		
		// Style 0 and any unknown number return null, which draws a solid line.
		return lineStyle.Value switch
		{
			0 => null, // no need for our own null since these arrays are never null
			1 => DashedLineStrokeArray,
			2 => DottedLineStrokeArray,
			3 => DotDashLineStrokeArray,
			_ => null
		};
	}

	public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
