/*
 * Code-behind for the number trait filter control; the constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Filtering
{
    /// <summary>
    /// Interaction logic for NumberTraitFilterView.xaml
    /// </summary>
    public partial class NumberTraitFilterView : UserControl
    {
        public NumberTraitFilterView()
        {
            InitializeComponent();
        }
    }
}
