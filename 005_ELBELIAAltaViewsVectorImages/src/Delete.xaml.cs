/*
 * Adds a double dependency property, StrokeThickness, for markup or callers to bind or set; the
 * constructor only loads the XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages;

public partial class Delete : UserControl
{
	/// <summary>
	/// Defaults to 0.0, so StrokeThickness reads as zero until something sets it.
	/// </summary>
	public static DependencyProperty StrokeThicknessProperty = DependencyProperty.Register("StrokeThickness", typeof(double), typeof(Delete), new PropertyMetadata(0.0));

	public double StrokeThickness
	{
		get
		{
			return (double)GetValue(StrokeThicknessProperty);
		}
		set
		{
			SetValue(StrokeThicknessProperty, value);
		}
	}

	public Delete()
	{
		InitializeComponent();
	}
}
