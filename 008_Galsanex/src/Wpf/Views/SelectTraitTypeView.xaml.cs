using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
	/// <summary>
	/// Interaction logic for SelectTraitTypeView.xaml
	/// </summary>
	public partial class SelectTraitTypeView : UserControl
	{
		/// <summary>
		/// All behaviour is defined in the markup.
		/// </summary>
		public SelectTraitTypeView()
		{
			InitializeComponent();
		}
	}
}
