/*
 * Adds viewport awareness to a map: nullable latitude, longitude and zoom bounds, plus a
 * search-here action offered both as a command and as an awaitable method.
 */
using System.Windows.Input;

namespace Galsanex.ViewModel.Map;

public interface IViewportAwareMapViewModel : IMapViewModel
{
    bool CanSearchViewPort { get; }
    bool IsViewportLimited { get; }
    ICommand SearchHereCommand { get; }
    
    // Viewport properties
    double? ViewportMaxLatitude { get; }
    double? ViewportMaxLongitude { get; }
    double? ViewportMinLatitude { get; }
    double? ViewportMinLongitude { get; }
    double? ZoomLevel { get; }

    /// <summary>
    /// The parameter order is minimum latitude, minimum longitude, maximum latitude, maximum
    /// longitude, then zoom, which differs from the maximum-first order of the properties above.
    /// </summary>
    void UpdateViewPort(double? minLat, double? minLong, double? maxLat, double? maxLong, double? zoomLevel);
    Task SearchHere(bool isUserRequested);
}
