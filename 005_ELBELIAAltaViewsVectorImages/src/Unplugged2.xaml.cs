/*
 * Code-behind for the Unplugged2 user control; the constructor only builds the element tree
 * declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Unplugged2.xaml の相互作用ロジック
    /// </summary>
    public partial class Unplugged2 : UserControl
    {
        public Unplugged2()
        {
            InitializeComponent();
        }
    }
}
