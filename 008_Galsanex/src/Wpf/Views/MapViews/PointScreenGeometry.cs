/*
 * Map pushpin that shows a point geometry from a screen-geometry view model and keeps the pin's
 * map position in step with it. On a geometry change, the point is reprojected through the map
 * view's projector, when one is set, and its location is set on the UI thread.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using GARRINIX.Geometry; using Galsanex.Data;
using MapControl;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views.MapViews;


public class PointScreenGeometry : Pushpin, IScreenGeometryView
{
    public PointScreenGeometry(MapView mapView)
    {
        MapView = mapView;
        ViewHelper = new ScreenGeometryViewHelper<PointScreenGeometry>(this);
    }

    public ScreenGeometryViewHelper<PointScreenGeometry> ViewHelper { get; }
    public ScreenGeometryViewModel? ViewModel => ViewHelper.ViewModel;

    public Point2D? Point => ViewModel?.Geometry is Point2D p ? p : null;

    public SmartMap Map => MapView.Map;

    private LabelView? _label;
    /// <summary>
    /// The label is looked up once among visual descendants and cached; a null result is looked up
    /// again on the next access.
    /// </summary>
    public LabelView? Label => _label ??= this.GetDescendantByType<LabelView>();

    public FrameworkElement Self => this;
    public MapView MapView { get; set; }

    public void OnViewModelChanged() { }

    public void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e) { }


    public void OnGeometryChanged(IGeometry currentGeometry)
    {
        // Reads the point from the view model, not from the argument, and does nothing unless that
        // geometry is a Point2D.
        if (Point == null) return;
        var projector = MapView?.Projector;
        // already on the UI thread.
        if (Dispatcher?.CheckAccess() == true) {
            // Reproject with the projector so the pin lands on the basemap projection.
            MapPanel.SetLocation(this, Point.ToLocation(projector));
            return;
        }
        // Off the UI thread the update is queued, and the method returns before it runs.
        Dispatcher?.InvokeAsync(() => MapPanel.SetLocation(this, Point.ToLocation(projector)));
    }
}
