/*
 * Holds back the map's first zoom-to-bounds until the map grid has a real size. The first
 * PreviewZoomToBounds stores its bounds and starts a stopwatch. The next SizeChanged with a
 * positive height replays ZoomToBounds with those bounds. Both handlers are then detached, so this
 * happens once per control.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using MapControl;
using Microsoft.Extensions.Logging;

namespace Galsanex.Wpf.Views;
using BoundingBox = MapControl.BoundingBox;

/// <summary>
/// Interaction logic for GeoSpatialRecordDetails.xaml
/// </summary>
public partial class GeoSpatialRecordDetails : UserControl
{
	private Stopwatch _timer = new();
	private BoundingBox _delayedBounds;

	public GeoSpatialRecordDetails()
	{
		InitializeComponent();

		MapGrid.SizeChanged += OnMapGridSizeChanged;
		MapView.PreviewZoomToBounds += OnZoomToBounds;
	}

	private void OnZoomToBounds(object sender, ZoomToBoundsEventArgs e)
	{
		MapView.PreviewZoomToBounds -= OnZoomToBounds;
		_timer.Start();
		_delayedBounds = e.Bounds;
	}

	private void OnMapGridSizeChanged(object sender, SizeChangedEventArgs e)
	{
		// A size change before any zoom request, or one that leaves the height at zero, is ignored
		// and keeps waiting.
		if (!_timer.IsRunning || _delayedBounds is null || !(MapGrid.ActualHeight > 0)) return;
		MapGrid.SizeChanged -= OnMapGridSizeChanged;
		MapView.PreviewZoomToBounds -= OnZoomToBounds;
		App.Logger.LogDebug(
			$"Auto zooming to bounds after {_timer.ElapsedMilliseconds} ms at size {MapGrid.ActualWidth:N0}x{MapGrid.ActualHeight:N0} to fix a bug when record details are loading and size changes post extent zoom");
		MapView.ZoomToBounds(_delayedBounds, true);
		_timer = null;
	}
}
