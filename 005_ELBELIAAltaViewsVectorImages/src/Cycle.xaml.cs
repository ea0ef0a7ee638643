/*
 * Adds a bool dependency property, IsToggled, that the control's markup or a caller can bind,
 * style or set; otherwise the constructor only loads the XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages;

public partial class Cycle : UserControl
{
	/// <summary>
	/// Registered with a default of false, so an unset IsToggled reads as false.
	/// </summary>
	public static DependencyProperty IsToggledProperty = DependencyProperty.Register("IsToggled", typeof(bool), typeof(Cycle), new PropertyMetadata(false));

	public bool IsToggled
	{
		get
		{
			return (bool)GetValue(IsToggledProperty);
		}
		set
		{
			SetValue(IsToggledProperty, value);
		}
	}

	public Cycle()
	{
		InitializeComponent();
	}
}
