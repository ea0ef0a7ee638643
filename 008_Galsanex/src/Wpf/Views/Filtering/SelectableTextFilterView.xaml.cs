using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Filtering;

/// <summary>
/// Interaction logic for SelectableTextFilterView.xaml
/// </summary>
public partial class SelectableTextFilterView : UserControl
{
   public SelectableTextFilterView()
   {
      // Content comes from the AutoView declared in the XAML.
      InitializeComponent();
   }
}
