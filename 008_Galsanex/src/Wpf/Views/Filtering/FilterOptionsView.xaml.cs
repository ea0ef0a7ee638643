/*
 * The view the attribute pairs with FilterOptionsViewModel. It exposes its named Border and that
 * border's margin to other code.
 */
using DorneBex.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Filtering;

/// <summary>
/// Interaction logic for FilterOptionsView.xaml
/// </summary>
[DorneBex.Core.AutoView(typeof(ViewModel.Filtering.FilterOptionsViewModel))]
public partial class FilterOptionsView : UserControl, IWinView<ViewModel.Filtering.FilterOptionsViewModel>
{
   public FilterOptionsView()
   {
      InitializeComponent();
   }

   public Border FilterOptionsBorder
   {
      get
      {
         return this.Border;
      }
   }

   /// <summary>
   /// Reads and writes Border.Margin directly and is not a dependency property, so it can't be
   /// bound. It needs InitializeComponent to have assigned Border.
   /// </summary>
   public Thickness FilterOptionsBorderMargin
   {
      get
      {
         return this.Border.Margin;
      }
      set
      {
         this.Border.Margin = value;
      }
   }
}
