/*
 * Code-behind for a user control that adds no logic; its constructor only builds the element tree
 * from its XAML.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for RelatedDataButton.xaml
    /// </summary>
    public partial class RelatedDataButton : UserControl
    {
        public RelatedDataButton()
        {
            this.InitializeComponent();
        }
    }
}
