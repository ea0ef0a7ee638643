/*
 * Loads the control's XAML content, then gives it a dim gray border brush.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Interaction logic for Close.xaml
    /// </summary>
    public partial class Close : UserControl
    {
        public Close()
        {
            InitializeComponent();

            // SetCurrentValue leaves any binding intact.
            SetCurrentValue(BorderBrushProperty, Brushes.DimGray);
        }
    }
}
