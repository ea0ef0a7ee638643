using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    ///     Interaction logic for FormDataFieldSetupView.xaml
    /// </summary>
    public partial class FormDataFieldSetupView : UserControl
    {
        /// <summary>
        /// No logic behind this view; the constructor only loads its markup.
        /// </summary>
        public FormDataFieldSetupView()
        {
            InitializeComponent();
        }
    }
}
