using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views.Converters;

public class AddFooterItemConverter : IValueConverter
{
   public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
   {
      // Input that is not a MenuItem sequence, null included, is returned unchanged.
      if (value is not IEnumerable<MenuItem> items)
         return value;

      // The sequence is lazy, so the source items are read each time the result is enumerated.
      return GetItemsWithFooter(items);
   }

   private IEnumerable<MenuItem> GetItemsWithFooter(IEnumerable<MenuItem> items)
   {
      foreach (var menuItem in items)
         yield return menuItem;

      // these are needed because if I only get this object
      // and don't actually display it somehow it gets optomized out. no footer item.
      yield return new MenuItem(action: default(Func<MenuItem, Task>), text: "");
      // Two blank entries go at the end; three source items give five entries.
      yield return new MenuItem(action: default(Func<MenuItem, Task>), text: "");
   }

   /// <summary>
   /// No conversion back.
   /// </summary>
   /// <exception cref="NotSupportedException"></exception>
   public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
   {
      // One-way only, so a TwoWay binding would throw here.
      throw new NotSupportedException();
   }
}
