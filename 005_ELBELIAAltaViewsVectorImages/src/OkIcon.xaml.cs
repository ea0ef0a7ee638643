using DorneBex.Wpf;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Interaction logic for OkIcon.xaml
    /// </summary>
    public partial class OkIcon : UserControl, IWinView
    {
        public OkIcon()
        {
            // Loads the XAML markup; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
