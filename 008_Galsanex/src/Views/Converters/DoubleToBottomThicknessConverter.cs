using System;
using System.Globalization;
using Xamarin.Forms;

/// <summary>
/// Converts an input double to a bottom only thickness value.
/// </summary>
namespace Galsanex.Views.Converters
{
	public class DoubleToBottomThicknessConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Only a boxed double is read, so null or an int gives 0. Negatives clamp to 0, e.g.
			// -8 gives Thickness(0,0,0,0) and 16 gives Thickness(0,0,0,16).
			var val = (value as double?) ?? 0;
			val = Math.Max(val, 0);
			return new Thickness(0, 0, 0, val);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
