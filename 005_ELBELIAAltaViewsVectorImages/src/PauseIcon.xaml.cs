using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Interaction logic for PauseIcon.xaml
    /// </summary>
    public partial class PauseIcon : UserControl
    {
        public PauseIcon()
        {
            // Loads the XAML markup; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
