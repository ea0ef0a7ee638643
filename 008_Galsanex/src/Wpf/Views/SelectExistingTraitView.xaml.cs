/*
 * Code-behind for a view that only loads its XAML content.
 */
using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
	public partial class SelectExistingTraitView
	{
		public SelectExistingTraitView()
		{
			InitializeComponent();
		}
	}
}
