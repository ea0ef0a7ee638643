/*
 * Lets a text field edit a nullable double, turning typed text into a double and the double back
 * into text in the current culture.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;

namespace Galsanex.Wpf.Views.Converters;

public class DoubleBindingConverter : IValueConverter
{
	/// <summary>
	/// Last text passed to ConvertBack, kept per instance. For example, typing "3." where "." is
	/// the separator stores "3." and yields 3. Convert then finds 3 + "." equal to it and returns
	/// "3.", so the separator just typed stays in the field.
	/// </summary>
	private string? _lastString;
	
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is string str)
		{
			if (string.IsNullOrWhiteSpace(str))
				return null;
			return System.Convert.ToDouble(str);
		}
		
		if (value == null) return null;
		
		if (value is double dbl)
		{
			if (_lastString != null && dbl + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == _lastString)
				return _lastString;
			
			return dbl.ToString(CultureInfo.CurrentCulture);
		}
		
		return System.Convert.ToDouble(value);
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is string field)
		{
			_lastString = field;
			
			if (string.IsNullOrWhiteSpace(field))
				return null;
			
			// Text that does not parse falls through and is returned unchanged.
			if (double.TryParse(field, NumberStyles.Any, CultureInfo.CurrentCulture, out var fDouble))
				return fDouble;
		}
		
		if (value is double d) return d.ToString(CultureInfo.CurrentCulture);
		if (value is int i) return i.ToString(CultureInfo.CurrentCulture);
		
		return value;
	}
}
