/*
 * Exposes the shared state of a map screen to the code that works with it. This covers the view
 * context, settings, logging, geolocation and units, and the read-only collection of on-screen
 * geometry. It also holds the map's center point, heading, loading state, and auto-track and
 * manual-capture flags. Changes are reported through INotifyPropertyChanged.
 */
using System.Collections.ObjectModel;
using GARRINIX.Devices;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Core.Units;
using GARRINIX.Geometry; using Galsanex.Data;
using Galsanex.Model;
using System.ComponentModel;

namespace Galsanex.ViewModel.Map;

public interface IMapViewModel : INotifyPropertyChanged
{
    ViewContext ViewContext { get; }
    IAppSettings Settings { get; }
    ILogger Logger { get; }
    IGeoLocator GeoLocator { get; }
    UnitSystem Units { get; }

    ReadOnlyObservableCollection<ScreenGeometryViewModel> ScreenGeometry { get; }
    event EventHandler<AsyncEventArgs>? CenterOnGps;
    Point2D CenterPoint { get; set; }
    bool IsLoading { get; }
    bool AutoTrack { get; set; }
    bool IsManualCapture { get; set; }
    bool CanCaptureManual { get; set; }

    Task RaiseCenterOnGps();

    int Heading { get; set; }

    IDisposable EnableLoading();
}
