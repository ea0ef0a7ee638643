/*
 * Binding converter that builds a SolidColorBrush from either a Color or a color string parsed
 * with Xamarin's ColorTypeConverter. Null, other types and strings that fail to parse all fall
 * back to Brush.Default, and ConvertBack is not supported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galsanex.Views.Converters
{
	public class ColorToBrushConverter : IValueConverter
	{
		static readonly ColorTypeConverter Converter = new ColorTypeConverter();

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			switch (value)
			{
				case Color colorValue:
					return new SolidColorBrush(colorValue);
				case string colorString:
					try
					{
						if (Converter.ConvertFromInvariantString(colorString) is Color convertedColor)
							return new SolidColorBrush(convertedColor);
					}
					catch (Exception)
					{
					}
					break;
			}

			return Brush.Default;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
