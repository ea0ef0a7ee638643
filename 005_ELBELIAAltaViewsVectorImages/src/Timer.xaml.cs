/*
 * Code-behind for the Timer user control; the constructor only builds the element tree declared in
 * its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// Timer.xaml の相互作用ロジック
    /// </summary>
    public partial class Timer : UserControl
    {
        public Timer()
        {
            InitializeComponent();
        }
    }
}
