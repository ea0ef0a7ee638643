/*
 * Code-behind for the ToolboxNext user control; the constructor only builds the element tree
 * declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// ToolboxNext.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolboxNext : UserControl
    {
        public ToolboxNext()
        {
            InitializeComponent();
        }
    }
}
