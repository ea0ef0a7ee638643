/*
 * Code-behind for a vector image control; its constructor only loads the XAML markup, adding no
 * logic.
 */
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Interaction logic for MoistureCurveDeselected.xaml
    /// </summary>
    public partial class MoistureCurveDeselected : UserControl
    {
        public MoistureCurveDeselected()
        {
            InitializeComponent();
        }
    }
}
