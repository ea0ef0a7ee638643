using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Filtering
{
    /// <summary>
    /// Interaction logic for BoolTraitFilterView.xaml
    /// </summary>
    public partial class BoolTraitFilterView : UserControl
    {
        /// <summary>
        /// Light Constructor
        /// </summary>
        public BoolTraitFilterView()
        {
            // Content and bindings come entirely from the XAML.
            InitializeComponent();
        }
    }
}
