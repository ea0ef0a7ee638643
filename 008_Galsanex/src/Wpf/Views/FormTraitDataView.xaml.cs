using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
	/// <summary>
	/// Interaction logic for FormTraitDataView.xaml
	/// </summary>
	public partial class FormTraitDataView : UserControl
	{
		/// <summary>
		/// Only loads the XAML layout; no code-behind logic here.
		/// </summary>
		public FormTraitDataView()
		{
			InitializeComponent();
		}
	}
}
