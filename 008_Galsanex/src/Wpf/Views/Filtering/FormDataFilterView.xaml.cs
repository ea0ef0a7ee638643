using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Filtering
{
    /// <summary>
    /// Interaction logic for FormDataFilterView.xaml
    /// </summary>
    public partial class FormDataFilterView : UserControl
    {
        /// <summary>
        /// No code-behind logic; behaviour comes from the XAML and its bindings.
        /// </summary>
        public FormDataFilterView()
        {
            this.InitializeComponent();
        }
    }
}
