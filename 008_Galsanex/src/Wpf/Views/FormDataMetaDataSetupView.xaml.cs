/*
 * Code-behind for the metadata setup view; its constructor only loads the XAML markup.
 */
using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    ///     Interaction logic for FormDataMetaDataSetupView.xaml
    /// </summary>
    public partial class FormDataMetaDataSetupView : UserControl
    {
        public FormDataMetaDataSetupView()
        {
            InitializeComponent();
        }
    }
}
