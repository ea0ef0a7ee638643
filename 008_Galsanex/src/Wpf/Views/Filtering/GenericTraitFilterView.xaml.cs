using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Filtering;

/// <summary>
/// Interaction logic for GenericTraitFilterView.xaml
/// </summary>
public partial class GenericTraitFilterView : UserControl
{
   public GenericTraitFilterView()
   {
      // Content comes from the AutoView declared in the XAML.
      InitializeComponent();
   }
}
