/*
 * Vector image control whose code-behind only loads its XAML markup, adding no properties or
 * behaviour.
 */
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Interaction logic for MoistureCurveSelected.xaml
    /// </summary>
    public partial class MoistureCurveSelected : UserControl
    {
        public MoistureCurveSelected()
        {
            InitializeComponent();
        }
    }
}
