using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Interaction logic for MoistureCurve.xaml
    /// </summary>
    public partial class MoistureCurve : UserControl
    {
        public MoistureCurve()
        {
            // Loads the XAML markup; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
