/*
 * A content control that stretches itself and its content to fill the space it is given, and
 * carries a PresentationTemplates resource dictionary. The static constructor changes the
 * alignment defaults, and a change callback checks every new dictionary value.
 */
using System;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views;

public class AutoView : ContentControl
{
   /// <summary>
   /// Defaults to null. The callback does not run for this default, but it does run when the value
   /// changes later, so clearing a set dictionary back to null throws.
   /// </summary>
   public static readonly DependencyProperty PresentationTemplatesProperty =
      DependencyProperty.Register(
         "PresentationTemplates",
         typeof(ResourceDictionary),
         typeof(AutoView),
         new PropertyMetadata(
            defaultValue: default(ResourceDictionary)!,
            propertyChangedCallback: OnTemplatesChanged));

   static AutoView()
   {
      // Overriding the metadata for this type only changes the default to Stretch here, and base
      // ContentControl instances keep their own defaults; explicit settings still win.
      HorizontalAlignmentProperty.OverrideMetadata(typeof(AutoView), new FrameworkPropertyMetadata(HorizontalAlignment.Stretch));
      VerticalAlignmentProperty.OverrideMetadata(typeof(AutoView), new FrameworkPropertyMetadata(VerticalAlignment.Stretch));

      HorizontalContentAlignmentProperty.OverrideMetadata(typeof(AutoView), new FrameworkPropertyMetadata(HorizontalAlignment.Stretch));
      VerticalContentAlignmentProperty.OverrideMetadata(typeof(AutoView), new FrameworkPropertyMetadata(VerticalAlignment.Stretch));
   }

   private static void OnTemplatesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
   {
      if (d is not AutoView view)
         return;

      if (e.NewValue is not ResourceDictionary)
         throw new ArgumentException($"{nameof(PresentationTemplatesProperty)} must be a resource dictionary");
   }
}
