/*
 * Indents a template designer item by 20 units per level of depth, on the side chosen by the
 * parameter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Galsanex.Wpf.Views.Converters;

public class TemplateDesignerDepthToMarginConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value == null) return new Thickness();
		var depth = (int) value;
		// Parameter 1 selects top, 2 right and 3 bottom. Any other parameter, including one that
		// is not a boxed int, gives a left margin, so depth 2 gives 40 on the left.
		if (parameter is int direction)
		{
			switch (direction)
			{
				case 1:
					return new Thickness(0, depth*20, 0, 0);
		     case 2:
		     	return new Thickness(0, 0, depth*20, 0);
		     case 3:
		     	return new Thickness(0, 0, 0, depth*20);
			}
		}
		
		return new Thickness(depth*20, 0, 0, 0);
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
