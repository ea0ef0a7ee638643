/*
 * Code-behind whose constructor only loads the user control's XAML through InitializeComponent; it
 * holds no other logic.
 */
using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for RelationshipFieldOptionsSetupView.xaml
    /// </summary>
    public partial class RelationshipFieldOptionsSetupView : UserControl
    {
        public RelationshipFieldOptionsSetupView()
        {
            this.InitializeComponent();
        }
    }
}
