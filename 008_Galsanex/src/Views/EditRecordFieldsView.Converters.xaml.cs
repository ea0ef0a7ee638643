/*
 * Two one-way value converters turn a boolean binding into Grid sizes. A true value opens a
 * 40-unit tab bar row and collapses a column. Any other value hides the row and gives the column
 * 42 units, or the width passed as the converter parameter.
 */
using System;
using System.Globalization;
using Galsanex.ViewModel;
using Xamarin.Forms;

namespace Galsanex.Views
{
    public partial class EditRecordFieldsView : ContentView
    {
    }

    public class TabBarHeightConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,CultureInfo culture)
        {
            // Only a boxed true gives height; false, null or a non-bool value all yield a
            // zero-height row.
            if (value is bool selected && selected) {
                return new GridLength(40.0);
            }
            return new GridLength(0.0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class CollapseColumnWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This works the opposite way to the tab bar: true hides the column.
            if (value is bool selected && selected) {
                return new GridLength(0.0);
            }
            var width = 42;
            if (parameter != null) {
                // A XAML parameter such as "60" is parsed to 60. A non-numeric string throws here.
                width = System.Convert.ToInt32(parameter);
            }
            return new GridLength(width, GridUnitType.Absolute);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
