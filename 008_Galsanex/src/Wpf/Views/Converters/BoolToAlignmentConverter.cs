/*
 * Maps a bool to a Stretch or Center alignment and back, giving HorizontalAlignment when any
 * converter parameter is set and VerticalAlignment when none is.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Galsanex.Wpf.Views.Converters;

public class BoolToAlignmentConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is bool boolean)
		{
			if (boolean)
				return parameter != null ? HorizontalAlignment.Stretch : VerticalAlignment.Stretch;
			
			return parameter != null ? HorizontalAlignment.Center : VerticalAlignment.Center;
		}
		
		// A non-bool value, null included, is treated like true and gives Stretch.
		return parameter != null ? HorizontalAlignment.Stretch : VerticalAlignment.Stretch;
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// Stretch reads back as true and any other alignment as false.
		if (value is VerticalAlignment vAlignment)
		{
			return vAlignment == VerticalAlignment.Stretch;
		}
		
		if (value is HorizontalAlignment hAlignment)
		{
			return hAlignment == HorizontalAlignment.Stretch;
		}
		
		return true;
	}
}
