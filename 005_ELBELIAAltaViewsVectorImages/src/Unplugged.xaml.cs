/*
 * Code-behind for the Unplugged user control; the constructor only builds the element tree
 * declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Unplugged.xaml の相互作用ロジック
    /// </summary>
    public partial class Unplugged : UserControl
    {
        public Unplugged()
        {
            InitializeComponent();
        }
    }
}
