using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace Galsanex.Views.Converters
{
    /// <summary>
    /// Hands a list of T to a multiple-selection list (whose SelectedItems is a list of objects) and
    /// back as a list of T; items of other types are dropped on the way back.
    /// </summary>
    public class MultipleSelectionListConverter<T> : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as IEnumerable)?.Cast<object>().ToList();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as IEnumerable)?.OfType<T>().ToList() ?? new List<T>();
        }
    }
}
