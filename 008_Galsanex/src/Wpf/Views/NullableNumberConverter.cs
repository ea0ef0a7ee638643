/*
 * Maps an empty string to null in both binding directions, so a cleared number field yields null.
 * Other values pass through unchanged; for example, "12" stays the string "12".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Galsanex.Wpf.Views;

public class NullableNumberConverter : IValueConverter
{
   public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
   {
      if (value is string strValue && string.IsNullOrEmpty(strValue))
      {
         return null;
      }

      return value;
   }

   public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
   {
      if (value is string strValue && string.IsNullOrEmpty(strValue))
      {
         return null;
      }

      return value;
   }
}
