using System;
using System.Globalization;
using System.IO;
using Galsanex.ViewModel;
using Xamarin.Forms;

namespace Galsanex.Views.Converters
{
    /// <summary>
    /// The icon of a file's format, found from the extension of the bound file name; a name without
    /// a known extension gives the generic file icon.
    /// </summary>
    public class FileExtensionToAppIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Path.GetExtension(value as string ?? string.Empty).ToFileFormats().ToIcon();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
