/*
 * Shows a map pushpin whose position follows the point of its view model. The constructor creates
 * a ScreenGeometryViewHelper, and the ViewModel property reads its view model from that helper.
 * When the geometry changes, OnGeometryChanged converts the point with the map view's projector
 * and sets the result as the MapPanel location. The two view-model change handlers are empty.
 */
using System.ComponentModel;
using System.Windows;
using GARRINIX.Geometry; using Galsanex.Data;
using MapControl;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views.MapViews;

public class ClusterMarkerView : Pushpin, IScreenGeometryView
{
    public ClusterMarkerView(MapView mapView)
    {
        MapView = mapView;
        ViewHelper = new ScreenGeometryViewHelper<ClusterMarkerView>(this);
    }

    public MapView MapView {get;}
    public FrameworkElement Self => this;


    #region IScreenGeometryView members
    ScreenGeometryViewModel IScreenGeometryView.ViewModel => ViewModel;
    public void OnViewModelChanged()
    {}

    public void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {}

    public void OnGeometryChanged(IGeometry? currentGeometry)
    {
        // With no view model or point there is nothing to place, so the marker keeps its current
        // location.
        if(Point == null) return;
        if (Dispatcher?.CheckAccess() == true)
        {
            MapPanel.SetLocation(this, Point.ToLocation(MapView?.Projector));
        }
        else
        {
            // A call from another thread is queued on the dispatcher, so the point is read again
            // when the queued update runs.
            Dispatcher?.InvokeAsync(() => MapPanel.SetLocation(this, Point.ToLocation(MapView?.Projector)));
        }
    }
    #endregion
    public ScreenGeometryViewHelper<ClusterMarkerView> ViewHelper { get; }
    public Point2D? Point => ViewModel?.Point;
    public SmartMap Map => MapView.Map;
    public ClusterMarkerViewModel? ViewModel => ViewHelper.ViewModel as ClusterMarkerViewModel;

}
