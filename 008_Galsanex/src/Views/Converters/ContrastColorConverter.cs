/*
 * Picks a theme color that contrasts with a given background color, for bindings or direct calls
 * from code. Convert accepts a Color or a hex string and returns ResourceKeys.OnSurfaceColor for
 * anything else. It then hands off to GetContrastColor, which treats a null role as Text. It asks
 * NeedsLightColorForContrast, which passes the RGB components to ColorUtils, and uses the answer
 * to choose one member of the ResourceKeys pair for that role.
 */
using System;
using System.Globalization;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Galsanex.Views.Converters
{
	public class ContrastColorConverter : IValueConverter
	{
		public ContrastColorConverter()
		{
			ContrastColor = ContrastColor.Text;
		}

		public ContrastColor ContrastColor { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			Color color;

			switch (value)
			{
				case Color colorValue:
					color = colorValue;
					break;

				case string colorString:
					color = (Color)ColorConverters.FromHex(colorString);
					break;

				default:
					return ResourceKeys.OnSurfaceColor;
			}

			return GetContrastColor(color, ContrastColor);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		public static Color GetContrastColor(Color color, ContrastColor? contrastColor = null)
		{
			contrastColor ??= ContrastColor.Text;

			var light = NeedsLightColorForContrast(color);
			// For example, role Alternate with light true yields DarkOnSurfaceColor at 0.6 alpha.
			// Any enum value outside the five listed roles falls back to the Text pair.
			return contrastColor switch
			{
				ContrastColor.Icon => light ? ResourceKeys.DarkIconOnSurfaceColor : ResourceKeys.LightIconOnSurfaceColor,
				ContrastColor.Surface => light ? ResourceKeys.DarkSurfaceColor : ResourceKeys.LightSurfaceColor,
				ContrastColor.Text => light ? ResourceKeys.DarkOnSurfaceColor : ResourceKeys.LightOnSurfaceColor,
				ContrastColor.Divider => light ? ResourceKeys.DarkDividerOnSurfaceColor : ResourceKeys.LightDividerOnSurfaceColor,
				ContrastColor.Alternate => light ? ResourceKeys.DarkOnSurfaceColor.SetAlpha(0.6) : ResourceKeys.LightOnSurfaceColor.SetAlpha(0.6),
				_ => light ? ResourceKeys.DarkOnSurfaceColor : ResourceKeys.LightOnSurfaceColor
			};
		}

		public static bool NeedsLightColorForContrast(Color color)
		{
			return ColorUtils.NeedsLightColorForContrast(color.R, color.G, color.B);
		}
	}
}
