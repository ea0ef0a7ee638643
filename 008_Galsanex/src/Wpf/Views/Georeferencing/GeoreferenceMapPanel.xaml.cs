/*
 * Hosts a map on which the user sets and checks ground control points for georeferencing an image,
 * showing the image itself as a semi-transparent overlay once a transform exists. When the data
 * context becomes a GeoreferenceImageViewModel, the panel subscribes to it and to its
 * coordinate-entry, GPS and record-picker sub-models, then queues map creation and redraws on the
 * dispatcher. Property and collection change events are turned into dispatcher-queued redraws of
 * pins, markers, record dots and the image overlay. Mouse handlers on the map turn clicks into new
 * map points and pin drags into moved points. Coordinates move between the project's coordinate
 * system and WGS84 map locations through an optional projector.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GARRINIX.Geometry; using Galsanex.Data;
using Galsanex.ViewModel.Georeferencing;
using Galsanex.ViewModel.Map;
using DorneBex.DataSync.Georeferencing;
using DorneBex.DataSync.IO;
using GARRINIX.Positioning;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using MapControl;
using Galsanex.Services;
using Galsanex.Wpf.Views.MapViews;
using MapPanel = MapControl.MapPanel;

namespace Galsanex.Wpf.Views.Georeferencing
{
    using BoundingBox = MapControl.BoundingBox;
    public partial class GeoreferenceMapPanel : UserControl
    {
        /// <summary>
        /// Largest pointer movement in device-independent pixels, between press and release, that
        /// still counts as a click on the map rather than a pan.
        /// </summary>
        private const double MapClickThreshold = 5;
        private const double PinSize = 32;
        /// <summary>
        /// Diameter of an unselected record dot; a selected dot grows to 22 in
        /// UpdateRecordDotStyles.
        /// </summary>
        private const double RecordDotSize = 16;
        /// <summary>
        /// Approximate length of one degree of latitude, or of longitude at the equator, used by
        /// the overlay sizing in UpdateImagePreview.
        /// </summary>
        private const double MetersPerDegreeAtEquator = 111_320.0;
        /// <summary>
        /// Corner radius for the map clip; the clip also extends upward by this amount so that only
        /// the bottom corners appear rounded.
        /// </summary>
        private const double PanelCornerClipRadius = 5;
        private const int FallbackZoomLevel = 4;

        private GeoreferenceImageViewModel? _viewModel;
        private MapControl.Map? _map;
        private MapControl.MapPanel? _markerPanel;
        private Image? _imagePreview;
        private System.Windows.Media.Imaging.BitmapSource? _previewBitmap;
        private Ellipse? _gpsDot;
        private Ellipse? _predictedHalo;
        private Border? _previewPin;
        /// <summary>
        /// Map-relative position of the last left press, cleared on release; null means no press is
        /// pending for click detection.
        /// </summary>
        private Point? _mouseDownPosition;
        /// <summary>
        /// The GCP whose pin is being dragged; while set, pin rebuilds are skipped and mouse moves
        /// reposition that pin.
        /// </summary>
        private GcpItemViewModel? _draggingGcp;
        /// <summary>
        /// Pins currently in the marker panel, keyed by their GCP so the dragged pin can be found
        /// and all pins removed before a rebuild.
        /// </summary>
        private readonly Dictionary<GcpItemViewModel, FrameworkElement> _pins = new();
        /// <summary>
        /// GCPs whose PropertyChanged is hooked, kept so every handler can be removed even after
        /// items leave the collection.
        /// </summary>
        private readonly HashSet<GcpItemViewModel> _subscribedGcps = new();
        private readonly Dictionary<RecordPickerItemViewModel, Ellipse> _recordDots = new();
        /// <summary>
        /// True while a record-dot rebuild is queued, so bursts of record changes collapse into one
        /// rebuild.
        /// </summary>
        private bool _recordDotsUpdatePending;
        /// <summary>
        /// Pin count after the previous rebuild; auto-zoom runs only when the count grows.
        /// </summary>
        private int _lastMapPointCount;
        /// <summary>
        /// One rail option per catalog method, bound as the rail's items so their IsActive flags
        /// can be toggled in place.
        /// </summary>
        private readonly List<GcpMethodOption> _railOptions = GcpMethodCatalog.All
            .Select(info => new GcpMethodOption(info))
            .ToList();

        /// <summary>
        /// Resolved once from the container and may be null; ToProjectPoint then treats map
        /// locations as project coordinates unchanged.
        /// </summary>
        private readonly IMapCoordinateProjector? _projector =
            App.Ioc?.Get<IMapCoordinateProjector>();

        public GeoreferenceMapPanel()
        {
            InitializeComponent();
            MethodRail.ItemsSource = _railOptions;
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Detaches the previous view model before attaching the new one, so a reused control never
        /// receives events from two models. Map setup and sub-model hookup are queued on the
        /// dispatcher rather than run inline, so they happen after the data context change has
        /// finished.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DetachViewModel(e.OldValue as GeoreferenceImageViewModel);

            _viewModel = e.NewValue as GeoreferenceImageViewModel;
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
                _viewModel.Gcps.CollectionChanged += OnGcpsChanged;
                Dispatcher.BeginInvoke(InitializeMap);
                Dispatcher.BeginInvoke(AttachSubViewModels);
                Dispatcher.BeginInvoke(UpdateMethodChip);
                Dispatcher.BeginInvoke(UpdateRailActiveStates);
            }
        }

        /// <summary>
        /// Removes every handler that OnDataContextChanged, ResubscribeGcps and AttachSubViewModels
        /// added, so the old view model no longer reaches this panel.
        /// </summary>
        private void DetachViewModel(GeoreferenceImageViewModel? viewModel)
        {
            if (viewModel == null) return;

            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            viewModel.Gcps.CollectionChanged -= OnGcpsChanged;
            UnsubscribeGcps();

            if (viewModel.CoordinateEntry != null)
                viewModel.CoordinateEntry.PropertyChanged -= OnCoordinateEntryPropertyChanged;
            if (viewModel.GpsCapture != null)
                viewModel.GpsCapture.PropertyChanged -= OnGpsPropertyChanged;
            if (viewModel.RecordPicker != null)
            {
                viewModel.RecordPicker.PropertyChanged -= OnRecordPickerPropertyChanged;
                viewModel.RecordPicker.Records.CollectionChanged -= OnRecordsChanged;
            }
        }

        /// <summary>
        /// Runs again whenever a sub-model property changes, so each handler is removed before it
        /// is added; that keeps a single subscription no matter how often this runs.
        /// </summary>
        private void AttachSubViewModels()
        {
            if (_viewModel == null) return;

            if (_viewModel.CoordinateEntry != null)
            {
                _viewModel.CoordinateEntry.PropertyChanged -= OnCoordinateEntryPropertyChanged;
                _viewModel.CoordinateEntry.PropertyChanged += OnCoordinateEntryPropertyChanged;
            }
            if (_viewModel.GpsCapture != null)
            {
                _viewModel.GpsCapture.PropertyChanged -= OnGpsPropertyChanged;
                _viewModel.GpsCapture.PropertyChanged += OnGpsPropertyChanged;
            }
            if (_viewModel.RecordPicker != null)
            {
                _viewModel.RecordPicker.PropertyChanged -= OnRecordPickerPropertyChanged;
                _viewModel.RecordPicker.PropertyChanged += OnRecordPickerPropertyChanged;
                _viewModel.RecordPicker.Records.CollectionChanged -= OnRecordsChanged;
                _viewModel.RecordPicker.Records.CollectionChanged += OnRecordsChanged;
            }
        }

        /// <summary>
        /// Maps each view-model property to the redraw it affects; every redraw is queued on the
        /// dispatcher so it runs on the UI thread after the change has settled.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(GeoreferenceImageViewModel.CoordinateEntry)
                    or nameof(GeoreferenceImageViewModel.GpsCapture)
                    or nameof(GeoreferenceImageViewModel.RecordPicker):
                    Dispatcher.BeginInvoke(AttachSubViewModels);
                    break;
                case nameof(GeoreferenceImageViewModel.CurrentMethod)
                    or nameof(GeoreferenceImageViewModel.CurrentStep):
                    Dispatcher.BeginInvoke(UpdateMethodChip);
                    Dispatcher.BeginInvoke(UpdateRailActiveStates);
                    break;
                case nameof(GeoreferenceImageViewModel.RmsePixels)
                    or nameof(GeoreferenceImageViewModel.ActiveGcp):
                    Dispatcher.BeginInvoke(UpdateAllPins);
                    break;
                case nameof(GeoreferenceImageViewModel.Transform)
                    or nameof(GeoreferenceImageViewModel.OverlayOpacity):
                    Dispatcher.BeginInvoke(UpdateImagePreview);
                    break;
                case nameof(GeoreferenceImageViewModel.PredictedMapPosition):
                    Dispatcher.BeginInvoke(UpdatePredictedHalo);
                    break;
                case nameof(GeoreferenceImageViewModel.IsGpsCardVisible):
                    Dispatcher.BeginInvoke(UpdateGpsDot);
                    break;
                case nameof(GeoreferenceImageViewModel.IsRecordPickerVisible):
                    // Record dots are rebuilt on both show and hide, since UpdateRecordDots also
                    // clears them when the picker is hidden; the viewport query is only sent when
                    // it is shown.
                    QueueRecordDotsUpdate();
                    if (_viewModel?.IsRecordPickerVisible == true)
                        Dispatcher.BeginInvoke(UpdateRecordPickerViewport);
                    break;
                case nameof(GeoreferenceImageViewModel.IsCoordinateEntryVisible):
                    Dispatcher.BeginInvoke(UpdatePreviewPin);
                    break;
            }
        }

        /// <summary>
        /// Any change to the GCP list rehooks per-item change events and then redraws pins and the
        /// overlay, because a changed point set can change the transform.
        /// </summary>
        private void OnGcpsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ResubscribeGcps();
            Dispatcher.BeginInvoke(UpdateAllPins);
            Dispatcher.BeginInvoke(UpdateImagePreview);
        }

        /// <summary>
        /// Drops all existing hooks before hooking the current items, so removed GCPs stop raising
        /// redraws and kept ones are not hooked twice.
        /// </summary>
        private void ResubscribeGcps()
        {
            UnsubscribeGcps();
            if (_viewModel == null) return;
            foreach (var gcp in _viewModel.Gcps)
            {
                gcp.PropertyChanged += OnGcpPropertyChanged;
                _subscribedGcps.Add(gcp);
            }
        }

        private void UnsubscribeGcps()
        {
            foreach (var gcp in _subscribedGcps)
                gcp.PropertyChanged -= OnGcpPropertyChanged;
            _subscribedGcps.Clear();
        }

        /// <summary>
        /// Only changes that alter a pin's presence or appearance trigger a redraw; other GCP
        /// properties are ignored.
        /// </summary>
        private void OnGcpPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(GcpItemViewModel.HasMapPoint)
                or nameof(GcpItemViewModel.IsActive)
                or nameof(GcpItemViewModel.ResidualState))
                Dispatcher.BeginInvoke(UpdateAllPins);
        }

        /// <summary>
        /// With a map already built, only per-image state is reset: the cached bitmap and overlay
        /// are discarded and reloaded for the new view model. Otherwise the map is created once,
        /// but only after the view model has a Message.
        /// </summary>
        private void InitializeMap()
        {
            if (_map != null)
            {
                _previewBitmap = null;
                if (_imagePreview != null) { _map.Children.Remove(_imagePreview); _imagePreview = null; }
                TryLoadPreviewBitmap();
                ResubscribeGcps();
                UpdateAllPins();
                UpdateImagePreview();
                return;
            }
            if (_viewModel?.Message == null) return;

            var sourceMap = _viewModel.Message.SourceMap;
            var center = sourceMap?.CenterPoint;

            // Starts at the source map's center point, or at 0,0 if there is none, with a fixed
            // zoom; OnMapLoaded refines the view once the map has a size.
            _map = new MapControl.Map
            {
                Center = center != null ? ToMapLocation(center) : new Location(0, 0),
                ZoomLevel = FallbackZoomLevel,
                MaxZoomLevel = 21,
                ManipulationMode = ManipulationModes.All
            };

            var source = sourceMap?.BaseMapLayerSource ?? MapTileLayerSource.StadiaSatellite;
            _map.MapLayer = MapTileLayerFactory.Create(source);

            // The marker panel holds pins, dots, halo and preview pin; UpdateImagePreview inserts
            // the image before it so markers stay on top.
            _markerPanel = new MapControl.MapPanel();
            _map.Children.Add(_markerPanel);

            _map.PreviewMouseLeftButtonDown += OnMapPreviewMouseLeftButtonDown;
            _map.PreviewMouseLeftButtonUp += OnMapPreviewMouseLeftButtonUp;
            _map.PreviewMouseMove += OnMapPreviewMouseMove;
            _map.ViewportChanged += OnMapViewportChanged;
            _map.Loaded += OnMapLoaded;
            MapHost.Children.Add(_map);

            TryLoadPreviewBitmap();
            ResubscribeGcps();
            UpdateAllPins();
            UpdateImagePreview();
        }

        /// <summary>
        /// Runs once, since the handler removes itself. It first matches the source map's visible
        /// bounds, then ZoomToGcpExtent may override that with the placed points.
        /// </summary>
        private void OnMapLoaded(object sender, RoutedEventArgs e)
        {
            if (_map == null) return;
            _map.Loaded -= OnMapLoaded;

            if (_viewModel?.Message?.SourceMap is SearchableMapViewModel smvm)
            {
                var bbox = smvm.ViewportBounds;
                if (bbox != null)
                {
                    // Corners are converted one at a time and rebuilt into the same north, west,
                    // south, east argument order that ZoomToGcpExtent uses.
                    var nw = ToMapLocation(bbox.North, bbox.East);
                    var se = ToMapLocation(bbox.South, bbox.West);
                    _map.ZoomToBounds(new BoundingBox(nw.Latitude, se.Longitude, se.Latitude, nw.Longitude));
                }
            }
            ZoomToGcpExtent();
        }

        private void TryLoadPreviewBitmap()
        {
            // The bitmap is loaded only once per view model. A missing path or file leaves
            // _previewBitmap null, and UpdateImagePreview then shows no overlay.
            if (_previewBitmap != null || _viewModel?.Message?.ImageFile?.FullPath is not { } path || !System.IO.File.Exists(path)) return;

            // OnLoad caching reads the whole image before the stream is disposed, and freezing
            // makes the bitmap immutable. Decoding at 2048 pixels wide caps memory for large
            // images; the overlay's Stretch.Fill scales it back to full size.
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                bitmap.BeginInit();
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 2048;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
            }
            _previewBitmap = bitmap;
        }

        /// <summary>
        /// Point2D takes longitude as X and latitude as Y, so the arguments are swapped here.
        /// </summary>
        private MapControl.Location ToMapLocation(double latitude, double longitude)
            => new GARRINIX.Geometry.Point2D(longitude, latitude).ToLocation(_projector);

        private MapControl.Location ToMapLocation(GARRINIX.Geometry.Point2D projectPoint)
            => projectPoint.ToLocation(_projector);

        /// <summary>
        /// Returns X as longitude and Y as latitude, which is why callers pass projected.Y before
        /// projected.X.
        /// </summary>
        private GARRINIX.Geometry.Point2D ToProjectPoint(MapControl.Location location)
        {
            var wgs84 = new GARRINIX.Geometry.Point2D(location.Longitude, location.Latitude);
            return _projector?.FromWgs84(wgs84) ?? wgs84;
        }

        /// <summary>
        /// Preview events tunnel from the map down, so the press is recorded even when a pin or dot
        /// handles it afterwards.
        /// </summary>
        private void OnMapPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => _mouseDownPosition = e.GetPosition(_map);

        /// <summary>
        /// While dragging, only the pin's on-screen location moves; the view model is updated once,
        /// on release.
        /// </summary>
        private void OnMapPreviewMouseMove(object sender, MouseEventArgs e)
        {
            var dragging = _draggingGcp;
            if (dragging != null && _map != null && _pins.TryGetValue(dragging, out var pin))
            {
                if (_map.ViewToLocation(e.GetPosition(_map)) is { } location)
                    MapControl.MapPanel.SetLocation(pin, location);
                e.Handled = true;
            }
        }

        /// <summary>
        /// A release ends a drag first, committing the drop point and releasing the mouse capture
        /// taken in OnPinMouseLeftButtonDown. Otherwise it counts as a click only if the pointer
        /// moved at most MapClickThreshold and pick-on-map mode is active, so pans never place
        /// points.
        /// </summary>
        private void OnMapPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_map == null || _viewModel == null) return;

            var dragging = _draggingGcp;
            if (dragging != null)
            {
                if (_map.ViewToLocation(e.GetPosition(_map)) is { } location)
                {
                    var projected = ToProjectPoint(location);
                    _viewModel.MoveMapPoint(dragging, projected.Y, projected.X);
                }
                _draggingGcp = null;
                _map.ReleaseMouseCapture();
                e.Handled = true;
                return;
            }

            if (_mouseDownPosition == null) return;

            var position = e.GetPosition(_map);
            var delta = position - _mouseDownPosition.Value;
            _mouseDownPosition = null;

            // Example: a press at 100,100 and a release at 103,104 gives a delta of length 5,
            // which is not above the threshold, so a point is placed; a release at 104,104 gives
            // about 5.66 and is ignored.
            if (delta.Length > MapClickThreshold || !_viewModel.IsPickOnMapActive) return;

            if (_map.ViewToLocation(position) is { } loc)
            {
                var projected = ToProjectPoint(loc);
                _viewModel.PlaceMapPoint(projected.Y, projected.X);
            }
        }

        private void OnMapViewportChanged(object? sender, ViewportChangedEventArgs e)
        {
            if (_map == null || _viewModel?.RecordPicker == null || !_viewModel.IsRecordPickerVisible) return;
            UpdateRecordPickerViewport();
        }

        /// <summary>
        /// Skipped before layout, when the map has no size. The visible rectangle is turned into
        /// south-west and north-east corners in project coordinates and passed to the picker as
        /// latitude, longitude pairs; the query runs without being awaited, and its errors go to
        /// the view model's logger.
        /// </summary>
        private void UpdateRecordPickerViewport()
        {
            if (_map == null || _viewModel?.RecordPicker == null || _map.ActualWidth <= 0 || _map.ActualHeight <= 0) return;

            var bounds = _map.ViewRectToBoundingBox(new Rect(0, 0, _map.ActualWidth, _map.ActualHeight));
            var swProject = ToProjectPoint(new Location(bounds.South, bounds.West));
            var neProject = ToProjectPoint(new Location(bounds.North, bounds.East));
            _viewModel.RecordPicker.UpdateViewportAsync(
                swProject.Y, swProject.X, neProject.Y, neProject.X)
                .SafeFireAndForget(_viewModel.Logger);
        }

        private void OnRailMethodClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: GcpMethodInfo info } && _viewModel != null)
                _viewModel.SelectMethod(info.Method);
        }

        /// <summary>
        /// Pins are not rebuilt during a drag, because removing the dragged pin would break the
        /// drag in progress. Every pin is removed and one is recreated for each GCP that has a map
        /// point.
        /// </summary>
        private void UpdateAllPins()
        {
            if (_markerPanel == null || _viewModel == null || _draggingGcp != null) return;

            foreach (var element in _pins.Values)
                _markerPanel.Children.Remove(element);
            _pins.Clear();

            foreach (var gcp in _viewModel.Gcps.Where(g => g.HasMapPoint))
            {
                var element = CreatePin(gcp);
                MapControl.MapPanel.SetLocation(element, ToMapLocation(gcp.Latitude!.Value, gcp.Longitude!.Value));
                _markerPanel.Children.Add(element);
                _pins[gcp] = element;
            }

            // Example: going from 2 pins to 3 zooms to fit, while going from 3 to 2, or staying at
            // 3, keeps the user's view.
            if (_pins.Count > _lastMapPointCount)
                ZoomToGcpExtent();
            _lastMapPointCount = _pins.Count;
        }

        /// <summary>
        /// Needs a laid-out map. A single point only recenters and keeps the zoom; two or more are
        /// fitted with padding.
        /// </summary>
        private void ZoomToGcpExtent()
        {
            if (_map == null || _viewModel == null || _map.ActualWidth <= 0) return;

            var gcps = _viewModel.Gcps.Where(g => g.HasMapPoint).ToList();
            if (gcps.Count == 0) return;
            if (gcps.Count == 1)
            {
                _map.TargetCenter = ToMapLocation(gcps[0].Latitude!.Value, gcps[0].Longitude!.Value);
                return;
            }

            var locations = gcps.Select(g => ToMapLocation(g.Latitude!.Value, g.Longitude!.Value)).ToList();
            var minLat = locations.Min(l => l.Latitude);
            var maxLat = locations.Max(l => l.Latitude);
            var minLon = locations.Min(l => l.Longitude);
            var maxLon = locations.Max(l => l.Longitude);
            // Padding is 20 percent of each span, at least 0.0005 degrees. Example: latitudes
            // 10.000 to 10.010 give a span of 0.01 and 0.002 padding on each side; identical
            // points have zero span and get the minimum.
            var latPad = Math.Max((maxLat - minLat) * 0.2, 0.0005);
            var lonPad = Math.Max((maxLon - minLon) * 0.2, 0.0005);

            _map.ZoomToBounds(new BoundingBox(maxLat + latPad, minLon - lonPad, minLat - latPad, maxLon + lonPad));
        }

        /// <summary>
        /// The negative half-size margin centers the marker on its map location rather than putting
        /// its top-left corner there.
        /// </summary>
        private FrameworkElement CreatePin(GcpItemViewModel gcp)
        {
            var stack = GcpMarkerFactory.CreateCrosshair(gcp);
            stack.Cursor = Cursors.Hand;
            stack.Margin = new Thickness(-PinSize / 2, -PinSize / 2, 0d, 0d);
            stack.MouseLeftButtonDown += OnPinMouseLeftButtonDown;
            return stack;
        }

        /// <summary>
        /// A drag starts only when the pin's Tag holds its GCP. Capturing the mouse on the map
        /// keeps move and release events coming even when the pointer leaves the pin, and marking
        /// the event handled stops it from bubbling further.
        /// </summary>
        private void OnPinMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement { Tag: GcpItemViewModel gcp } && _map != null)
            {
                _draggingGcp = gcp;
                _map.CaptureMouse();
                e.Handled = true;
            }
        }

        private void OnGpsPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GpsCaptureViewModel.CurrentPosition))
                Dispatcher.BeginInvoke(UpdateGpsDot);
        }

        /// <summary>
        /// The dot is created on first show, then only moved; it is removed when the GPS card is
        /// hidden or there is no position. Hit testing is off so it never blocks clicks on the map.
        /// </summary>
        private void UpdateGpsDot()
        {
            if (_markerPanel == null || _viewModel == null) return;

            var gps = _viewModel.GpsCapture?.CurrentPosition;
            var shouldShow = _viewModel.IsGpsCardVisible && gps != null;

            if (!shouldShow)
            {
                if (_gpsDot != null) { _markerPanel.Children.Remove(_gpsDot); _gpsDot = null; }
                return;
            }

            if (_gpsDot == null)
            {
                _gpsDot = new Ellipse
                {
                    Width = 14,
                    Height = 14,
                    Fill = GcpPinPalette.Good,
                    Stroke = System.Windows.Media.Brushes.White,
                    StrokeThickness = 2,
                    Margin = new Thickness(-7, -7, 0, 0),
                    IsHitTestVisible = false
                };
                _markerPanel.Children.Add(_gpsDot);
            }

            MapControl.MapPanel.SetLocation(_gpsDot, ToMapLocation(gps!));
        }

        private void OnCoordinateEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CoordinateEntryViewModel.PreviewPosition))
                Dispatcher.BeginInvoke(UpdatePreviewPin);
        }

        /// <summary>
        /// Follows the same create, move and remove pattern as the GPS dot, shown only while
        /// coordinate entry is visible and a preview position exists.
        /// </summary>
        private void UpdatePreviewPin()
        {
            if (_markerPanel == null || _viewModel == null) return;

            var preview = _viewModel.CoordinateEntry?.PreviewPosition;
            var shouldShow = _viewModel.IsCoordinateEntryVisible && preview != null;

            if (!shouldShow)
            {
                if (_previewPin != null) { _markerPanel.Children.Remove(_previewPin); _previewPin = null; }
                return;
            }

            if (_previewPin == null)
            {
                _previewPin = new Border
                {
                    Width = 18,
                    Height = 18,
                    CornerRadius = new CornerRadius(9),
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2F, 0x6D, 0xB8)),
                    BorderThickness = new Thickness(2),
                    Margin = new Thickness(-9, -9, 0, 0),
                    IsHitTestVisible = false
                };
                _markerPanel.Children.Add(_previewPin);
            }

            MapControl.MapPanel.SetLocation(_previewPin, ToMapLocation(preview!));
        }

        /// <summary>
        /// Shows a soft orange glow at the predicted map position of the active point and removes
        /// it when there is no prediction; the margin of minus 28 centers the 56-pixel circle.
        /// </summary>
        private void UpdatePredictedHalo()
        {
            if (_markerPanel == null || _viewModel == null) return;

            var position = _viewModel.PredictedMapPosition;
            if (position == null)
            {
                if (_predictedHalo != null) { _markerPanel.Children.Remove(_predictedHalo); _predictedHalo = null; }
                return;
            }

            if (_predictedHalo == null)
            {
                _predictedHalo = new Ellipse
                {
                    Width = 56,
                    Height = 56,
                    Fill = new RadialGradientBrush(
                        Color.FromArgb(0x60, 0xEA, 0x7C, 0x2C),
                        Colors.Transparent),
                    Margin = new Thickness(-28, -28, 0, 0),
                    IsHitTestVisible = false
                };
                _markerPanel.Children.Add(_predictedHalo);
            }

            MapControl.MapPanel.SetLocation(_predictedHalo, ToMapLocation(position));
        }

        private void OnRecordPickerPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RecordPickerViewModel.SelectedRecord))
                Dispatcher.BeginInvoke(UpdateRecordDotStyles);
        }

        private void OnRecordsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            => QueueRecordDotsUpdate();

        /// <summary>
        /// The flag is cleared before the rebuild runs, so changes made during or after it queue a
        /// new rebuild instead of being lost.
        /// </summary>
        private void QueueRecordDotsUpdate()
        {
            if (_recordDotsUpdatePending) return;
            _recordDotsUpdatePending = true;
            Dispatcher.BeginInvoke(() =>
            {
                _recordDotsUpdatePending = false;
                UpdateRecordDots();
            });
        }

        /// <summary>
        /// Old dots are always removed first, so hiding the picker clears them; they are only
        /// recreated when the picker is visible and exists.
        /// </summary>
        private void UpdateRecordDots()
        {
            if (_markerPanel == null || _viewModel == null) return;

            foreach (var dot in _recordDots.Values)
                _markerPanel.Children.Remove(dot);
            _recordDots.Clear();

            if (!_viewModel.IsRecordPickerVisible || _viewModel.RecordPicker == null) return;

            foreach (var record in _viewModel.RecordPicker.Records)
            {
                var dot = new Ellipse
                {
                    Width = RecordDotSize,
                    Height = RecordDotSize,
                    Fill = GcpPinPalette.Record,
                    Stroke = System.Windows.Media.Brushes.White,
                    StrokeThickness = record.IsSelected ? 3 : 1.5,
                    Margin = new Thickness(-RecordDotSize / 2, -RecordDotSize / 2, 0, 0),
                    Cursor = Cursors.Hand,
                    Tag = record,
                    ToolTip = record.Name
                };
                dot.MouseLeftButtonDown += OnRecordDotMouseLeftButtonDown;
                MapControl.MapPanel.SetLocation(dot, ToMapLocation(record.Latitude, record.Longitude));
                _markerPanel.Children.Add(dot);
                _recordDots[record] = dot;
            }
        }

        /// <summary>
        /// Restyles existing dots in place when the selection changes, without a rebuild. A
        /// selected dot becomes 22 pixels wide with a margin of minus 11, keeping it centered on
        /// its record.
        /// </summary>
        private void UpdateRecordDotStyles()
        {
            foreach (var (record, dot) in _recordDots)
            {
                dot.StrokeThickness = record.IsSelected ? 3 : 1.5;
                dot.Width = record.IsSelected ? 22 : RecordDotSize;
                dot.Height = dot.Width;
                dot.Margin = new Thickness(-dot.Width / 2, -dot.Width / 2, 0, 0);
            }
        }

        private void OnRecordDotMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Ellipse { Tag: RecordPickerItemViewModel record } && _viewModel?.RecordPicker != null)
            {
                _viewModel.RecordPicker.SelectedRecord = record;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Removes the overlay unless there is a transform, a loaded bitmap and a non-empty image
        /// size. The image center pixel is mapped through the transform, giving longitude cx and
        /// latitude cy.
        /// </summary>
        private void UpdateImagePreview()
        {
            if (_map == null || _viewModel == null) return;

            var transform = _viewModel.Transform;
            var imageSize = _viewModel.Message?.ImageSize;
            if (transform == null || _previewBitmap == null || imageSize is not { IsEmpty: false } size)
            {
                if (_imagePreview != null) { _map.Children.Remove(_imagePreview); _imagePreview = null; }
                return;
            }

            var (cx, cy) = transform.Transform(size.Width / 2.0, size.Height / 2.0);
            // B and C scale longitude, and E and F scale latitude, per pixel step along x and y;
            // multiplying longitude by the cosine of latitude turns both into comparable ground
            // distances before the length of each pixel step is taken.
            var cosLat = Math.Cos(cy * Math.PI / 180.0);
            var metersPerPixelEast = Math.Sqrt(
                Math.Pow(transform.B * cosLat, 2) + Math.Pow(transform.E, 2)) * MetersPerDegreeAtEquator;
            var metersPerPixelNorth = Math.Sqrt(
                Math.Pow(transform.C * cosLat, 2) + Math.Pow(transform.F, 2)) * MetersPerDegreeAtEquator;
            // The box half-width is the image's half-width in longitude degrees at this latitude.
            // Example: B 0.00001, E 0, latitude 60 so cosLat 0.5, width 2000 gives about 0.5566 m
            // per pixel and a half-width of 0.01 degrees.
            var halfWidthLon = metersPerPixelEast * size.Width / 2.0 / (MetersPerDegreeAtEquator * cosLat);
            var halfHeightLat = metersPerPixelNorth * size.Height / 2.0 / MetersPerDegreeAtEquator;
            // Rotation is the angle of the image's pixel x-axis from east, measured in local
            // ground units so that latitude does not skew it.
            var rotationDegrees = Math.Atan2(transform.E, transform.B * cosLat) * 180.0 / Math.PI;

            if (_imagePreview == null)
            {
                _imagePreview = new Image
                {
                    Source = _previewBitmap,
                    Stretch = Stretch.Fill,
                    IsHitTestVisible = false
                };
                // Inserting the overlay just before the marker panel keeps pins and dots drawn
                // above the image.
                var markerIndex = _markerPanel is { } markerPanel ? _map.Children.IndexOf(markerPanel) : -1;
                if (markerIndex >= 0)
                    _map.Children.Insert(markerIndex, _imagePreview);
                else
                    _map.Children.Add(_imagePreview);
            }

            var center = ToMapLocation(cy, cx);
            _imagePreview.Opacity = _viewModel.OverlayOpacity;
            MapControl.MapPanel.SetBoundingBox(_imagePreview, new LatLonBox(
                center.Latitude - halfHeightLat, center.Longitude - halfWidthLon,
                center.Latitude + halfHeightLat, center.Longitude + halfWidthLon,
                rotationDegrees));
        }

        /// <summary>
        /// The chip is hidden when no method is chosen, and when one is chosen it is shown only
        /// during the map step.
        /// </summary>
        private void UpdateMethodChip()
        {
            if (_viewModel?.CurrentMethod is not { } method)
            {
                MethodChip.Visibility = Visibility.Collapsed;
                return;
            }

            var info = GcpMethodCatalog.For(method);
            MethodChipBadge.Background = info.Accent;
            MethodChipIcon.Icon = info.Icon;
            MethodChipText.Text = info.Name;
            MethodChip.Visibility = _viewModel.IsMapStep ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateRailActiveStates()
        {
            foreach (var option in _railOptions)
                option.IsActive = option.Info.Method == _viewModel?.CurrentMethod;
        }

        /// <summary>
        /// The rectangle starts above the top edge by the corner radius, so its rounded top corners
        /// fall outside the control and only the bottom corners are visibly rounded.
        /// </summary>
        private void OnMapContentSizeChanged(object sender, SizeChangedEventArgs e)
        {
            MapContent.Clip = new RectangleGeometry(
                new Rect(0, -PanelCornerClipRadius, e.NewSize.Width, e.NewSize.Height + PanelCornerClipRadius),
                PanelCornerClipRadius, PanelCornerClipRadius);
        }
    }
}
