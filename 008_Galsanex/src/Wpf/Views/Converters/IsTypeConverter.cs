using System.Globalization;
using System.Windows.Data;

namespace Galsanex.Wpf.Views.Converters;

/// <summary>
/// True when the value is an instance of <see cref="Type"/> (or a type derived from it); false for
/// null and every other value.
/// </summary>
public class IsTypeConverter : IValueConverter
{
	public Type? Type { get; set; }

	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		return value != null && Type != null && Type.IsInstanceOfType(value);
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
