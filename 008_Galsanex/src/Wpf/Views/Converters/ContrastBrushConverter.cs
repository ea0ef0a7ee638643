/*
 * Picks a theme brush that contrasts with a background color. Convert reduces a SolidColorBrush, a
 * Color or a color string to a Color and hands it, with the role set in ContrastColor, to
 * GetContrastBrush. GetContrastBrush asks ColorUtils whether a light color is needed and returns
 * the brush for that role, so code that already holds a Color can call it directly.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Galsanex.Wpf.Views.Converters;

public class ContrastBrushConverter : IValueConverter
{
	/// <summary>
	/// Built once on first use and then shared by every call; this brush and its light counterpart
	/// serve the Alternate role, which is the on-surface color at 0.6 opacity.
	/// </summary>
	private static readonly Lazy<Brush> DarkOnSurfaceAlternateBrush = new(() =>
	{
		var brush = new SolidColorBrush(ResourceKeys.DarkOnSurfaceColor);
		brush.Opacity = 0.6;
		return brush;
	});
	
	private static readonly Lazy<Brush> LightOnSurfaceAlternateBrush = new(() =>
	{
		var brush = new SolidColorBrush(ResourceKeys.LightOnSurfaceColor);
		brush.Opacity = 0.6;
		return brush;
	});

	public ContrastBrushConverter()
	{
		ContrastColor = ContrastColor.Text;
	}

	public ContrastColor ContrastColor { get; set; }

	public object Convert(object? value, Type targetType, object? parameter,
		CultureInfo culture)
	{
		// Null, an empty string or any other type leaves colorValue null, while a non-empty string
		// is parsed by ColorConverter.
		Color? colorValue = value switch
		{
			SolidColorBrush solidColorBrush => solidColorBrush.Color,
			Color color => color,
			string str when !string.IsNullOrEmpty(str) => (Color)ColorConverter.ConvertFromString(str),
			_ => null
		};

		// Unreadable input falls back to a brush of OnSurfaceColor.
		if (colorValue == null) return new SolidColorBrush(ResourceKeys.OnSurfaceColor);

		return GetContrastBrush(colorValue.Value, ContrastColor);
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
	
	public static Brush GetContrastBrush(Color color, ContrastColor? contrastColor = null)
	{
		contrastColor ??= ContrastColor.Text;

		var needsLightColor = NeedsLightColorForContrast(color);

		// When a light color is needed, the Dark-prefixed resource is returned. A null role has
		// already become Text, and Text and any role not listed take the last arm.
		return contrastColor switch
		{
			ContrastColor.Icon => needsLightColor ? ResourceKeys.DarkIconOnSurfaceBrush : ResourceKeys.LightIconOnSurfaceBrush,
			ContrastColor.Surface => needsLightColor ? ResourceKeys.DarkSurfaceBrush : ResourceKeys.LightSurfaceBrush,
			ContrastColor.Divider => needsLightColor ? ResourceKeys.DarkDividerOnSurfaceBrush : ResourceKeys.LightDividerOnSurfaceBrush,
			ContrastColor.Alternate => needsLightColor ? DarkOnSurfaceAlternateBrush.Value : LightOnSurfaceAlternateBrush.Value,
			_ => needsLightColor ? ResourceKeys.DarkOnSurfaceBrush : ResourceKeys.LightOnSurfaceBrush
		};
	}

	public static bool NeedsLightColorForContrast(Color color)
	{
		return ColorUtils.NeedsLightColorForContrast(color.R, color.G, color.B);
	}
}
