/*
 * A filter option control whose layout comes from XAML. It adds two bindable settings: a checkbox
 * width that defaults to 50.0, and a child padding switch that defaults to false.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Filtering;

/// <summary>
/// Interaction logic for FilterOptionView.xaml
/// </summary>
public partial class FilterOptionView : UserControl
{
   /// <summary>
   /// A dependency property, so XAML bindings and styles can target CheckboxWidth; WPF sets it
   /// directly without calling the wrapper below.
   /// </summary>
   public static readonly DependencyProperty CheckboxWidthProperty = DependencyProperty.Register(nameof(CheckboxWidth), typeof(double), typeof(FilterOptionView), new PropertyMetadata(50.0));

   public static readonly DependencyProperty DisableChildPaddingProperty = DependencyProperty.Register(nameof(DisableChildPadding), typeof(bool), typeof(FilterOptionView), new PropertyMetadata(false));

   public FilterOptionView()
   {
      InitializeComponent();
   }

   /// <summary>
   /// The wrapper only forwards to GetValue and SetValue, so any logic added here would be skipped
   /// by bindings.
   /// </summary>
   public double CheckboxWidth
   {
      get
      {
         return (double)GetValue(CheckboxWidthProperty);
      }
      set
      {
         SetValue(CheckboxWidthProperty, value);
      }
   }

   public bool DisableChildPadding
   {
      get
      {
         return (bool)GetValue(DisableChildPaddingProperty);
      }
      set
      {
         SetValue(DisableChildPaddingProperty, value);
      }
   }
}
