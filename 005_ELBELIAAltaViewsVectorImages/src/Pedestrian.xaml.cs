using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Interaction logic for Pedestrian.xaml
    /// </summary>
    public partial class Pedestrian : UserControl
    {
        public Pedestrian()
        {
            // Loads the XAML markup; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
