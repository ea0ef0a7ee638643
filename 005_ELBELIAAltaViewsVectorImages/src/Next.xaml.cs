using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Interaction logic for Next.xaml
    /// </summary>
    public partial class Next : UserControl
    {
        public Next()
        {
            // Loads the XAML markup; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
