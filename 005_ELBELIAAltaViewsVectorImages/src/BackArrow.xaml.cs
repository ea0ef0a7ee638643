using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages;

/// <summary>
/// Back arrow image; the desktop program's views place it by XAML.
/// </summary>
public partial class BackArrow : UserControl
{
	public BackArrow()
	{
		InitializeComponent();
	}
}
