using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Filtering;

/// <summary>
/// Interaction logic for RelationshipFilterView.xaml
/// </summary>
public partial class RelationshipFilterView : UserControl
{
   public RelationshipFilterView()
   {
      // The XAML puts the Find Existing button below the AutoView content.
      InitializeComponent();
   }
}
