/*
 * Two WPF user controls whose constructors just load their XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.MapViews;

public partial class MapFilterLayerOption : UserControl
{
	public MapFilterLayerOption()
	{
		InitializeComponent();
   }
}

public partial class MapLayerOptionView : UserControl
{
	public MapLayerOptionView()
	{
		 InitializeComponent();
	}
}
