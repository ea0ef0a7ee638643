using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Galsanex.ViewModel.Georeferencing;

namespace Galsanex.Wpf.Views.Georeferencing
{
	/// <summary>
	/// Builds the map-pin visual used for a single ground-control point.
	/// The label is formatted eagerly when the pin is built, so no
	/// DataContext binding is needed.
	/// </summary>
	public static class GcpMarkerFactory
	{
		/// <summary>Square footprint of each pin; the crosshair is drawn to fit exactly.</summary>
		public const double Size = 32.0;

		/// <summary>
		/// Builds the map-pin visual for one GCP: a crosshair and a center
		/// ring, each drawn as a white outline under a stroke in the pin
		/// color (so it stays visible on both light and dark map backgrounds),
		/// plus a colored chip at the top-right carrying the number. Pin state
		/// comes from <see cref="GcpPinPalette.BrushFor"/>.
		/// </summary>
		public static Grid CreateCrosshair(GcpItemViewModel gcp)
		{
			// Resolved once at build time, so the pin does not recolor when the GCP's state
			// changes; it must be rebuilt to reflect a new state.
			var pinBrush = GcpPinPalette.BrushFor(gcp);

			var root = new Grid
			{
				Width = Size,
				Height = Size,
				// Transparent (not null) Background keeps the panel's bounds
				// the full Size square, even though every child has
				// IsHitTestVisible=false.
				Background = Brushes.Transparent,
				Tag = gcp,
				ToolTip = gcp.DisplayLabel,
			};

			// Crosshair arms (outer light outline, then an inner core
			// stroke). The arms are stub-length (10.5px per side with an 11px
			// center gap) so they don't reach far over the surrounding
			// imagery.
			root.Children.Add(CreateCrosshairPath(Brushes.White, 4));
			// Added after the white outline so the thinner colored core draws on top of it,
			// leaving a white edge visible on both sides.
			root.Children.Add(CreateCrosshairPath(pinBrush, 1.8));

			// Center marker at the true click point: a small light halo ring
			// for contrast against busy imagery, plus a sharp inner ring in
			// the core color.
			root.Children.Add(CreateCenterRing(Brushes.White, 3.6));
			// The 11px ring matches the 11px center gap between the arms, so the ring fills the
			// gap the arms leave open.
			root.Children.Add(CreateCenterRing(pinBrush, 1.8));

			// Numbered chip badge: anchored top-right of the crosshair, and
			// drawn last so it sits above the arms and rings.
			root.Children.Add(new Border
			{
				Background = pinBrush,
				BorderBrush = Brushes.White,
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(7),
				MinWidth = 14,
				Height = 14,
				Padding = new Thickness(3, 0, 3, 0),
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Top,
				Margin = new Thickness(0, -5, -5, 0),
				IsHitTestVisible = false,
				Child = new TextBlock
				{
					Text = (gcp.Index + 1).ToString(),
					Foreground = Brushes.White,
					FontSize = 9,
					FontWeight = FontWeights.SemiBold,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center
				}
			});

			// Children draw in insertion order: white outlines first, then colored cores, then the
			// chip.
			return root;
		}

		private static Ellipse CreateCenterRing(Brush stroke, double thickness)
		{
			return new Ellipse
			{
				Width = 11,
				Height = 11,
				Stroke = stroke,
				StrokeThickness = thickness,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				IsHitTestVisible = false
			};
		}

		private static Path CreateCrosshairPath(Brush stroke, double thickness)
		{
			// Coordinates assume the 32px Size: 16 is the center, and each arm stops 5.5px from it
			// on either side, leaving an 11px gap.
			var geometry = Geometry.Parse(
				"M 16,0 L 16,10.5 M 16,21.5 L 16,32 M 0,16 L 10.5,16 M 21.5,16 L 32,16");
			// Frozen so the geometry is read-only, letting WPF skip change tracking and allowing
			// it to be used off the UI thread.
			geometry.Freeze();
			return new Path
			{
				Stroke = stroke,
				StrokeThickness = thickness,
				Data = geometry,
				IsHitTestVisible = false
			};
		}
	}
}
