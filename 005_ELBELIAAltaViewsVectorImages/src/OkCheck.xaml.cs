using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Interaction logic for OkCheck.xaml
    /// </summary>
    public partial class OkCheck : UserControl
    {
        public OkCheck()
        {
            // Loads the XAML markup; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
