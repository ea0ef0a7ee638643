/*
 * Loads the control's XAML-defined content; the code adds nothing more.
 */
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages;

public partial class Forest : UserControl
{
	public Forest()
	{
		InitializeComponent();
	}
}
