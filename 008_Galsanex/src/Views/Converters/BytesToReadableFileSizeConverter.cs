/*
 * Binding converter that turns a long byte count into display text via
 * StorageHelper.GetBytesReadable; any other value, including null, becomes an empty string.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galsanex.Views.Converters
{
	public class BytesToReadableFileSizeConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is long val)
			{
				return StorageHelper.GetBytesReadable(val);
			}

			return string.Empty;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}
	}
}
