/*
 * WPF user control that loads its XAML content, then defaults its foreground to dim gray.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace ELBELIA.Alta.Views.VectorImages;
public partial class RemoveFromList : UserControl
{
	public RemoveFromList()
	{
		InitializeComponent();
		// Set after InitializeComponent, so this replaces any Foreground set on the control's own
		// XAML root.
		Foreground = Brushes.DimGray;
	}
}
