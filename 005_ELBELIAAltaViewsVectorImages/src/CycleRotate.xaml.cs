/*
 * Spins a transform by animating the Angle dependency property, whose change callback copies each
 * new value into RotateTransform.Angle. The constructor builds two animations: one from 360 down
 * to 0 that repeats forever, and one from 0 to 0 that pins the angle at rest. Loaded, Unloaded and
 * IsVisibleChanged all funnel into the same start-or-stop choice, so the spin follows the
 * control's lifetime and visibility.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ELBELIA.Alta.Views.VectorImages;

public partial class CycleRotate : Control
{
	public static readonly DependencyProperty AngleProperty = DependencyProperty.Register("Angle", typeof(double), typeof(CycleRotate), new PropertyMetadata(0.0, WhenDependencyPropertyChanges));

	private readonly DoubleAnimation _rotateAnimation;

	private readonly DoubleAnimation _stopAnimation;

	public double Angle
	{
		get
		{
			return (double)GetValue(AngleProperty);
		}
		set
		{
			SetValue(AngleProperty, value);
		}
	}

	/// <summary>
	/// Runs on every animated frame as well as on direct sets, so the transform tracks the
	/// animation step by step.
	/// </summary>
	private static void WhenDependencyPropertyChanges(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		CycleRotate cycleRotate = (CycleRotate)d;
		cycleRotate.RotateTransform.Angle = cycleRotate.Angle;
	}

	public CycleRotate()
	{
		InitializeComponent();
		IsVisibleChanged += WhenVisibilityChanges;
		_rotateAnimation = new DoubleAnimation(360.0, 0.0, default(System.Windows.Duration))
		{
			RepeatBehavior = RepeatBehavior.Forever
		};
		// Replacing the spin with a 0-to-0 animation, rather than clearing it, leaves Angle held
		// at 0 while stopped.
		_stopAnimation = new DoubleAnimation(0.0, 0.0, default(System.Windows.Duration));
		Unloaded += WhenUnloaded;
		Loaded += WhenLoaded;
	}

	private void WhenLoaded(object sender, RoutedEventArgs e)
	{
		InvalidateAnimation();
	}

	private void WhenUnloaded(object sender, RoutedEventArgs e)
	{
		PauseAnimation();
	}

	private void WhenVisibilityChanges(object sender, DependencyPropertyChangedEventArgs e)
	{
		InvalidateAnimation();
	}

	private void InvalidateAnimation()
	{
		// Spins only when the control's own Visibility is Visible and it has a Parent; any other
		// state, such as Collapsed or detached, applies the stop animation instead.
		if (base.Visibility == Visibility.Visible && base.Parent != null)
		{
			// Each call starts a fresh run from 360, so a hide-then-show cycle restarts the spin
			// rather than resuming it.
			BeginAnimation(AngleProperty, _rotateAnimation);
		}
		else
		{
			PauseAnimation();
		}
	}

	private void PauseAnimation()
	{
		BeginAnimation(AngleProperty, _stopAnimation);
	}
}
