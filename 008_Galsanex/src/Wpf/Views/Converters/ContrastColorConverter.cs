/*
 * Makes the same contrast choice as the brush converter but returns Color values, for bindings
 * that expect a Color. Convert reduces a SolidColorBrush, a Color or a color string to a Color and
 * passes it with the ContrastColor role to GetContrastColor, which decides through
 * ColorUtils.NeedsLightColorForContrast.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Galsanex.Wpf.Views.Converters;

public class ContrastColorConverter : IValueConverter
{
	/// <summary>
	/// Color is a struct, so the resource color is changed only in this local copy. With integer
	/// arithmetic, 255/255*99 is 1*99 = 99 for the alpha.
	/// </summary>
	private static readonly Lazy<Color> DarkOnSurfaceAlternateColor = new(() =>
	{
		var color = ResourceKeys.DarkOnSurfaceColor;
		color.A = 255/255*99;
		return color;
	});
	
	private static readonly Lazy<Color> LightOnSurfaceAlternateColor = new(() =>
	{
		var color = ResourceKeys.LightOnSurfaceColor;
		color.A = 255/255*99;
		return color;
	});

	public ContrastColorConverter()
	{
		ContrastColor = ContrastColor.Text;
	}

	public ContrastColor ContrastColor { get; set; }

	public object Convert(object? value, Type targetType, object? parameter,
		CultureInfo culture)
	{
		Color? colorValue = value switch
		{
			SolidColorBrush solidColorBrush => solidColorBrush.Color,
			Color color => color,
			string str when !string.IsNullOrEmpty(str) => (Color)ColorConverter.ConvertFromString(str),
			_ => null
		};

		// Unreadable input returns OnSurfaceColor itself, not a contrast color.
		if (colorValue == null) return ResourceKeys.OnSurfaceColor;

		return GetContrastColor(colorValue.Value, ContrastColor);
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
	
	public static Color GetContrastColor(Color color, ContrastColor? contrastColor = null)
	{
		// A null role behaves as Text. When needsLightColor is true, each arm returns the
		// Dark-prefixed color.
		contrastColor ??= ContrastColor.Text;

		var needsLightColor = NeedsLightColorForContrast(color);

		return contrastColor switch
		{
			ContrastColor.Icon => needsLightColor ? ResourceKeys.DarkIconOnSurfaceColor : ResourceKeys.LightIconOnSurfaceColor,
			ContrastColor.Surface => needsLightColor ? ResourceKeys.DarkSurfaceColor : ResourceKeys.LightSurfaceColor,
			ContrastColor.Divider => needsLightColor ? ResourceKeys.DarkDividerOnSurfaceColor : ResourceKeys.LightDividerOnSurfaceColor,
			ContrastColor.Alternate => needsLightColor ? DarkOnSurfaceAlternateColor.Value : LightOnSurfaceAlternateColor.Value,
			_ => needsLightColor ? ResourceKeys.DarkOnSurfaceColor : ResourceKeys.LightOnSurfaceColor
		};
	}

	public static bool NeedsLightColorForContrast(Color color)
	{
		return ColorUtils.NeedsLightColorForContrast(color.R, color.G, color.B);
	}
}
