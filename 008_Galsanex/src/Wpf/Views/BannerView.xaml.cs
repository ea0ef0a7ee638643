using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for BannerView.xaml
    /// </summary>
    public partial class BannerView : UserControl
    {
        /// <summary>
        /// Not an IView, so no view model arrives through that interface.
        /// </summary>
        public BannerView()
        {
            InitializeComponent();
        }
    }
}
