using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Interaction logic for NextHighlight.xaml
    /// </summary>
    public partial class NextHighlight : UserControl
    {
        public NextHighlight()
        {
            // Loads the XAML markup; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
