using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Wpf.Views.Converters;

/// <summary>
/// Converts a list of properties from ScreenGeometry into a stroke thickness.
/// </summary>
public class ScreenGeometryStrokeThicknessConverter : IMultiValueConverter
{
	public ScreenGeometryStrokeThicknessConverter()
	{
		FallbackStroke = 3;
	}


	/// <summary>
	/// The fallback stroke thickness in case the style does not designate a line thickness.
	/// </summary>
	public double FallbackStroke { get; set; }
	
	public object Convert(object?[]? values, Type targetType, object? parameter,
		CultureInfo culture)
	{
		// Empty or unset input uses the fallback thickness instead of null, so a stroke is always
		// drawn.
		if (values == null || values.Length == 0) return FallbackStroke;
		if (values.Any(v => v == DependencyProperty.UnsetValue)) return FallbackStroke;
		
		double? strokeThickness = null;
		
		// Metadata thickness overrides values[0].
		if (values.Length == 2 && values[1] is StyleMetaData styleMetaData)
		{
			strokeThickness = styleMetaData.StrokeThickness;
		}

		if (strokeThickness == null && values[0] != DependencyProperty.UnsetValue)
		{
			// A null values[0] converts to 0, which then falls back below.
			strokeThickness = System.Convert.ToDouble(values[0]);
		}

		strokeThickness ??= FallbackStroke;
		
		// Zero or negative thicknesses are replaced by the fallback; for example, 0 gives 3 with
		// the default.
		return strokeThickness <= 0 ? FallbackStroke : strokeThickness;
	}

	public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
