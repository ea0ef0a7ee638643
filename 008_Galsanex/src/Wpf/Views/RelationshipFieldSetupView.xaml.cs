/*
 * Code-behind with no logic beyond loading the control's XAML in the constructor through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for RelationshipFieldSetupView.xaml
    /// </summary>
    public partial class RelationshipFieldSetupView : UserControl
    {
        public RelationshipFieldSetupView()
        {
            this.InitializeComponent();
        }
    }
}
