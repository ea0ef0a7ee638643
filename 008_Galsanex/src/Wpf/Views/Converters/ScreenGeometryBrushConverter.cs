using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Data;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Wpf.Views.Converters;

/// <summary>
/// Builds a shape brush from values[0] (a colour string), overridden by style metadata in values[1]
/// when present.
/// </summary>
public abstract class ScreenGeometryBrushConverter : IMultiValueConverter
{
	private static readonly Color DefaultColor = (Color) ColorConverter.ConvertFromString("#5f5f5f");
	private static readonly Brush DefaultBrush = new SolidColorBrush(DefaultColor);
	
	protected ScreenGeometryBrushConverter()
	{
		// Defaults to 0xA0, so opacity ff becomes 5f and anything at or below A0 becomes 0.
		OpacitySubtract = 0xff - 0x5f;
	}

	/// <summary>
	/// How much to subtract from the opacity of hex colors (since screen objects will have an opacity mask in the
	/// style already) to keep them from being too dark. Note that # colors in DS2 maintain their opacity.
	/// </summary>
	public byte OpacitySubtract { get; set; }

	public object? Convert(object?[]? values, Type targetType, object? parameter,
		CultureInfo culture)
	{
		if (values == null || values.Length == 0) return null;

		Color? color = null;
		// Metadata wins; the string in values[0] is only used when subclasses find no metadata
		// colour.
		if (values.Length == 2 && values[1] is StyleMetaData styleMetaData)
		{
			color = GetColorFromMetadata(styleMetaData);
		}

		if (color == null)
		{
			// Watch out for null string
			if (values[0] is string str)
			{
				color = GetAdjustedBrushColor(str);
			}
		}
		
		// Each call returns a new brush, except for the shared default.
		return color == null ? DefaultBrush : new SolidColorBrush(color.Value);
	}
	
	protected abstract Color? GetColorFromMetadata(StyleMetaData styleMetaData);

	public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}

	private Color GetAdjustedBrushColor(string colorString)
	{
		// A blank string gives the full grey default without any alpha adjustment.
		if (string.IsNullOrWhiteSpace(colorString)) return DefaultColor;

		var color = (Color)ColorConverter.ConvertFromString(colorString);
		color.A = AdjustAlpha(color.A);
		return color;
	}
	
	/// <summary>
	/// Clamped to 0..255; for example, with the default subtraction, 0xC0 minus 0xA0 gives 0x20.
	/// </summary>
	protected byte AdjustAlpha(byte opacity) => (byte) Math.Min(0xff, Math.Max(0, opacity - OpacitySubtract));
}
