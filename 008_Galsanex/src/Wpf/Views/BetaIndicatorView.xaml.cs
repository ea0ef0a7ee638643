using Galsanex.Properties;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// A control for showing the beta indicator level.
    /// </summary>
    public partial class BetaIndicatorView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BetaIndicatorView"/> class.
        /// </summary>
        public BetaIndicatorView()
        {
            // Markup-only control. The constructor just loads the XAML.
            InitializeComponent();
        }
    }
}
