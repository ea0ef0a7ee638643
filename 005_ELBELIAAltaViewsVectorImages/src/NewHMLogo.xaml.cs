using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Interaction logic for NewHMLogo.xaml
    /// </summary>
    public partial class NewHMLogo : UserControl
    {
        public NewHMLogo()
        {
            // Loads the XAML markup; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
