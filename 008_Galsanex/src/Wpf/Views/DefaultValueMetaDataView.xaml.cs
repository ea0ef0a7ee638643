using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for DefaultValueMetaDataView.xaml
    /// </summary>
    public partial class DefaultValueMetaDataView : UserControl
	{
		/// <summary>
		/// No code-behind logic; the view is defined entirely in XAML.
		/// </summary>
		public DefaultValueMetaDataView()
		{
			InitializeComponent();
		}
	}
}
