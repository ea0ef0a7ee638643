using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Filtering;

/// <summary>
/// Interaction logic for TextTraitFilterView.xaml
/// </summary>
public partial class TextTraitFilterView : UserControl
{
   public TextTraitFilterView()
   {
      // Content comes from the AutoView declared in the XAML.
      InitializeComponent();
   }
}
