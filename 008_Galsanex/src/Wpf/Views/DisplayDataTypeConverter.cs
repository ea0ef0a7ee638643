/*
 * Converts trait data-type filter values to their display text for WPF bindings. Any other value
 * is shown through ToString, and null stays null. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

public class DisplayDataTypeConverter : IValueConverter
{
   public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
   {
      if (value is NewTraitViewModel.TraitDataTypeFilters newTraitViewModel)
      {
         return TraitDataTypeGroup.ToDisplayText(newTraitViewModel);
      }

      return value == null ? null : value.ToString();
   }

   public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
   {
      throw new NotImplementedException();
   }
}
