/*
 * Shows a nullable DateTimeOffset as a DateTime and turns an edited DateTime back into a
 * DateTimeOffset.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;

namespace Galsanex.Wpf.Views.Converters;

public class DateTimeToDateTimeOffsetConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is DateTime dt)
			return dt;
		
		var dateTime = (DateTimeOffset?) value;
		return dateTime.HasValue ? (DateTime?)dateTime.Value.DateTime : null;
	}

	/// <summary>
	/// Attaches the local machine's offset at the moment of conversion, not the offset the source
	/// value had.
	/// </summary>
	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> value != null ? new DateTimeOffset(((DateTime) value), DateTimeOffset.Now.Offset) : null;
}
