using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Filtering;

/// <summary>
/// The list of filter options FilterOptionsView shows inside its border.
/// </summary>
public partial class FilterOptionsViewControl : UserControl
{
   public FilterOptionsViewControl()
   {
      InitializeComponent();
   }
}
