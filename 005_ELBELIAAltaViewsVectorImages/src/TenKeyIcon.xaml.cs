/*
 * Code-behind for the TenKeyIcon user control; the constructor only builds the element tree
 * declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// TenKeyIcon.xaml の相互作用ロジック
    /// </summary>
    public partial class TenKeyIcon : UserControl
    {
        public TenKeyIcon()
        {
            InitializeComponent();
        }
    }
}
