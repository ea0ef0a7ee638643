/*
 * Code-behind for the ToolboxOk user control; the constructor only builds the element tree
 * declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// ToolboxOk.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolboxOk : UserControl
    {
        public ToolboxOk()
        {
            InitializeComponent();
        }
    }
}
