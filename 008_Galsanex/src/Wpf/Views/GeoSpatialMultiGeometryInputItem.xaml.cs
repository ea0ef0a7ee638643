using System.Windows.Controls;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Interaction logic for GeoSpatialMultiGeometryInputItem.xaml
/// </summary>
public partial class GeoSpatialMultiGeometryInputItem : UserControl
{
	/// <summary>
	/// Has no code behind beyond loading its markup.
	/// </summary>
	public GeoSpatialMultiGeometryInputItem()
	{
		InitializeComponent();
	}
}
