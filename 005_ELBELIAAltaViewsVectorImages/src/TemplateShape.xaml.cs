/*
 * Code-behind for the TemplateShape user control, whose constructor only loads its XAML markup
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// TemplateShape.xaml の相互作用ロジック
    /// </summary>
    public partial class TemplateShape : UserControl
    {
        public TemplateShape()
        {
            InitializeComponent();
        }
    }
}
