/*
 * Binds a MapViewModel to a map control. On each DataContext change it unsubscribes from the old
 * model, recycles the old geometry elements and subscribes to the new model's property, request
 * and collection events. Handlers queue their work with BeginInvokeOnUI instead of touching
 * controls directly. Each screen geometry model gets one element from the factory, tracked in a
 * dictionary so adds and removes stay in step. User input sets IsPanning and raises
 * UserManipulatedMap, and viewport changes are reported to models that accept them.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mvvm.Core;
using GARRINIX.Geometry;
using MapControl;
using Galsanex.Services;
using Galsanex.ViewModel.Map;
using Galsanex.Wpf.Views.MapViews;

namespace Galsanex.Wpf.Views;
using BoundingBox = MapControl.BoundingBox;

/// <summary>
/// The map of a map view model: base map, screen geometries, current location and the map tools.
/// Zoom requests go through PreviewZoomToBounds first, so a host can take them over.
/// </summary>
public partial class MapView : UserControl
{
    /// <summary>
    /// Every new value is pushed straight into OverlayPresenter, so setting null empties it.
    /// </summary>
    public static readonly DependencyProperty OverlayContentProperty = DependencyProperty.Register(
        nameof(OverlayContent), typeof(object), typeof(MapView), new PropertyMetadata(null, (d, e) => ((MapView)d).OverlayPresenter.Content = e.NewValue));

    private readonly ScreenGeometryViewFactory _factory;
    /// <summary>
    /// Keeps one element per geometry model. This lets removal find the element to recycle and lets
    /// adds skip models already shown.
    /// </summary>
    private readonly Dictionary<ScreenGeometryViewModel, FrameworkElement> _geometryViews = new();
    private MapViewModel? _viewModel;
    private Point? _dragStart;

    public MapView()
    {
        InitializeComponent();
        _factory = new ScreenGeometryViewFactory(this);
        Projector = App.Ioc?.Get<IMapCoordinateProjector>();
        DataContextChanged += OnDataContextChanged;
        Map.ViewportChanged += OnViewportChanged;
        Map.ManipulationStarted += (_, _) => OnUserManipulation();
        Map.ManipulationCompleted += (_, _) => IsPanning = false;
        Map.PreviewMouseWheel += (_, _) => OnUserManipulation();
        Map.PreviewMouseLeftButtonDown += (_, e) => _dragStart = e.GetPosition(Map);
        Map.PreviewMouseMove += OnMapPreviewMouseMove;
        Map.PreviewMouseLeftButtonUp += (_, _) => { _dragStart = null; IsPanning = false; };
    }

    /// <summary>
    /// Raised before any zoom done by ZoomToBounds. A handler that sets Handled stops the map from
    /// moving.
    /// </summary>
    public event EventHandler<ZoomToBoundsEventArgs>? PreviewZoomToBounds;

    /// <summary>
    /// Raised when the user pans, zooms or turns the map.
    /// </summary>
    public event EventHandler? UserManipulatedMap;

    public object? OverlayContent
    {
        get => GetValue(OverlayContentProperty);
        set => SetValue(OverlayContentProperty, value);
    }

    public MapViewModel? ViewModel => _viewModel;

    public IMapCoordinateProjector? Projector { get; }

    internal DragVertexBehavior? VertexDragBehavior { get; set; }

    public bool IsPanning { get; private set; }

    /// <summary>
    /// Padding kept around zoomed bounds, as a part of the view's width and height.
    /// </summary>
    public Size PaddingRatio { get; set; } = new Size(0.1, 0.1);

    /// <summary>
    /// Zooms jump to the new view instead of animating towards it.
    /// </summary>
    public bool DisableTargetZoomLevels { get; set; }

    /// <summary>
    /// The value lives on the view model, not here. Other model types read false and drop
    /// assignments, and a new DataContext brings its own setting.
    /// </summary>
    public bool DisableClustering
    {
        get => (_viewModel as SearchableMapViewModel)?.DisableClustering ?? false;
        set
        {
            if (_viewModel is SearchableMapViewModel searchable)
            {
                searchable.DisableClustering = value;
            }
        }
    }

    /// <summary>
    /// Zooms to the bounds unless a PreviewZoomToBounds handler handled the request.
    /// </summary>
    public void ZoomToBounds(BoundingBox bounds, bool animated)
    {
        var args = new ZoomToBoundsEventArgs(bounds);
        // Handlers run before projection, so they also see bounds that the projection cannot map.
        PreviewZoomToBounds?.Invoke(this, args);
        if (args.Handled || Map.MapProjection.BoundingBoxToMap(bounds) is not Rect rect)
        {
            return;
        }

        // Uses the control's own size, so before layout, when the size is 0, ComputeZoom keeps the
        // current zoom.
        var zoom = ComputeZoom(rect, new Size(ActualWidth, ActualHeight));
        // This is the centre of the projected rectangle. It differs from the midpoint of the
        // latitudes wherever the projection stretches them.
        var center = Map.MapProjection.MapToLocation(new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2));
        SetView(center, zoom, animated);
    }

    /// <summary>
    /// The zoom level at which the map rectangle fills the view size less the padding.
    /// </summary>
    public double ComputeZoom(Rect mapRect, Size viewSize)
    {
        // Worked case: a 1000 by 800 view with 0.1 ratios leaves 900 by 720. A 100000 by 50000 map
        // rectangle gives scales 0.009 and 0.0144, and the smaller wins so the whole box fits.
        // log2(0.009 × 360 × about 111319 / 256) is then about 10.46 before clamping.
        var width = viewSize.Width * (1 - PaddingRatio.Width);
        var height = viewSize.Height * (1 - PaddingRatio.Height);
        // No room, from an unlaid-out control or a ratio of 1 or more, keeps the current zoom.
        if (width <= 0 || height <= 0)
        {
            return Map.ZoomLevel;
        }

        // A point (zero-size box) gets the closest zoom the map allows.
        var scale = Math.Min(mapRect.Width > 0 ? width / mapRect.Width : double.MaxValue, mapRect.Height > 0 ? height / mapRect.Height : double.MaxValue);
        var zoom = Math.Log(scale * 360d * MapProjection.Wgs84MeterPerDegree / MapBase.DefaultTileSize, 2d);
        return Math.Min(Math.Max(zoom, Map.MinZoomLevel), Map.MaxZoomLevel);
    }

    /// <summary>
    /// Zooms to the view model's current extent; northUp also turns the map north up.
    /// </summary>
    public void ZoomToExtent(bool northUp)
    {
        if (northUp)
        {
            // The heading is reset first, so northUp takes effect even when there is no extent.
            Map.TargetHeading = 0;
        }

        if (_viewModel?.CurrentExtent is { } extent)
        {
            // BoundingBox takes south, west, north and east in that order. Animation follows
            // DisableTargetZoomLevels, which SetView checks again.
            ZoomToBounds(new BoundingBox(extent.South, extent.West, extent.North, extent.East), !DisableTargetZoomLevels);
        }
    }

    public void CenterOnGps()
    {
        if (_viewModel?.CurrentLocation is { } position)
        {
            // Only the centre moves; the zoom stays as it is.
            SetView(new Location(position.Latitude, position.Longitude), Map.ZoomLevel, !DisableTargetZoomLevels);
        }
    }

    /// <summary>
    /// True when the element sits on the map inside the visible part of the map.
    /// </summary>
    public bool IsOnScreen(FrameworkElement element)
    {
        // Only the element's anchor location is tested, not its size. An element with no location,
        // or one that has no view point, counts as off screen.
        if (MapPanel.GetLocation(element) is not { } location || Map.LocationToView(location) is not { } position)
        {
            return false;
        }

        // Edges count as inside, so a point exactly on the border is on screen.
        return position.X >= 0 && position.Y >= 0 && position.X <= Map.ActualWidth && position.Y <= Map.ActualHeight;
    }

    private void SetView(Location center, double zoom, bool animated)
    {
        // When animated, only the targets change and the map moves towards them over time.
        if (animated && !DisableTargetZoomLevels)
        {
            Map.TargetCenter = center;
            Map.TargetZoomLevel = zoom;
        }
        else
        {
            // Setting the current and target values together makes the jump immediate and leaves
            // nothing to animate towards.
            Map.TargetCenter = Map.Center = center;
            Map.TargetZoomLevel = Map.ZoomLevel = zoom;
        }
    }

    private void OnUserManipulation()
    {
        IsPanning = true;
        UserManipulatedMap?.Invoke(this, EventArgs.Empty);
    }

    private void OnMapPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // A drag of a few pixels with the left button down is a pan.
        if (_dragStart is { } start && e.LeftButton == MouseButtonState.Pressed && !IsPanning
            && (e.GetPosition(Map) - start).Length > SystemParameters.MinimumHorizontalDragDistance)
        {
            // The !IsPanning test means a drag raises UserManipulatedMap once, not on every move.
            // The distance is the straight-line length, compared with the horizontal drag
            // threshold.
            OnUserManipulation();
        }
    }

    private void OnNorthArrowClick(object sender, RoutedEventArgs e) => Map.TargetHeading = 0;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribes from the old model first, so its later events cannot reach this view.
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.CenterOnGps -= OnCenterOnGpsRequested;
            _viewModel.ZoomToExtentRequested -= OnZoomToExtentRequested;
            ((INotifyCollectionChanged)_viewModel.ScreenGeometry).CollectionChanged -= OnScreenGeometryChanged;
        }

        // Old elements go back to the factory for reuse before the dictionary is cleared.
        foreach (var view in _geometryViews.Values)
        {
            ScreenGeometryPanel.Children.Remove(view);
            _factory.AddToRecycleBin(view);
        }

        _geometryViews.Clear();
        // Anything that is not a MapViewModel leaves the map with no model and no geometry.
        _viewModel = e.NewValue as MapViewModel;
        HorizontalAccuracyEllipse.DataContext = _viewModel;
        if (_viewModel == null)
        {
            return;
        }

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.CenterOnGps += OnCenterOnGpsRequested;
        _viewModel.ZoomToExtentRequested += OnZoomToExtentRequested;
        ((INotifyCollectionChanged)_viewModel.ScreenGeometry).CollectionChanged += OnScreenGeometryChanged;
        // Added after subscribing. An item that arrives in between is not added twice, because
        // AddGeometryViews skips known models.
        AddGeometryViews(_viewModel.ScreenGeometry);
        InvalidateBaseMap();
        InvalidateCurrentLocation();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Queued on the UI thread. By the time it runs, _viewModel may already be a different
        // model.
        System.Mvvm.Current.BeginInvokeOnUI(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(MapViewModel.BaseMapLayerSource):
                    InvalidateBaseMap();
                    break;
                case nameof(MapViewModel.CurrentLocation):
                    InvalidateCurrentLocation();
                    break;
                case nameof(MapViewModel.Heading):
                    // With no model or no heading, the map turns north up.
                    Map.TargetHeading = _viewModel?.Heading ?? 0;
                    break;
            }
        });
    }

    /// <summary>
    /// Only queues the move and returns, so whoever raised the event does not wait for the map.
    /// </summary>
    private void OnCenterOnGpsRequested(object? sender, AsyncEventArgs e) => System.Mvvm.Current.BeginInvokeOnUI(CenterOnGps);

    private void OnZoomToExtentRequested(object? sender, EventArgs e) => System.Mvvm.Current.BeginInvokeOnUI(() => ZoomToExtent(false));

    private void OnScreenGeometryChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        System.Mvvm.Current.BeginInvokeOnUI(() =>
        {
            // Reset carries no old items, so all tracked elements are dropped and the current
            // collection is laid out again.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                RemoveGeometryViews(_geometryViews.Keys.ToList());
                AddGeometryViews(_viewModel?.ScreenGeometry ?? Enumerable.Empty<ScreenGeometryViewModel>());
                return;
            }

            // Removes run before adds, so a Replace or Move of the same model recycles its element
            // and then gets a fresh one.
            RemoveGeometryViews(e.OldItems?.OfType<ScreenGeometryViewModel>() ?? Enumerable.Empty<ScreenGeometryViewModel>());
            AddGeometryViews(e.NewItems?.OfType<ScreenGeometryViewModel>() ?? Enumerable.Empty<ScreenGeometryViewModel>());
        });
    }

    private void AddGeometryViews(IEnumerable<ScreenGeometryViewModel> viewModels)
    {
        // Works on a copy, so a change to the source collection during the loop does not break the
        // enumeration.
        foreach (var viewModel in viewModels.ToList())
        {
            if (_geometryViews.ContainsKey(viewModel))
            {
                continue;
            }

            var view = _factory.GetScreenGeometryView(viewModel);
            view.DataContext = viewModel;
            _geometryViews[viewModel] = view;
            ScreenGeometryPanel.Children.Add(view);
        }
    }

    private void RemoveGeometryViews(IEnumerable<ScreenGeometryViewModel> viewModels)
    {
        foreach (var viewModel in viewModels.ToList())
        {
            if (_geometryViews.Remove(viewModel, out var view))
            {
                ScreenGeometryPanel.Children.Remove(view);
                _factory.AddToRecycleBin(view);
            }
        }
    }

    private void InvalidateBaseMap()
    {
        if (_viewModel?.BaseMapLayerSource is { } source)
        {
            // A null source leaves the previous layer and description in place.
            Map.MapLayer = MapTileLayerFactory.Create(source);
            DescriptionTextBlock.Text = source.Description;
        }
    }

    private void InvalidateCurrentLocation()
    {
        if (_viewModel?.CurrentLocation is { } position)
        {
            MapPanel.SetLocation(CurrentLocationPin, new Location(position.Latitude, position.Longitude));
            CurrentLocationPin.Visibility = Visibility.Visible;
        }
        else
        {
            CurrentLocationPin.Visibility = Visibility.Collapsed;
        }
    }

    private void OnViewportChanged(object? sender, ViewportChangedEventArgs e)
    {
        // Skipped before layout, when a zero-size view would give no meaningful bounds. Other
        // model types get no viewport updates.
        if (_viewModel is IViewportAwareMapViewModel viewportAware && Map.ActualWidth > 0 && Map.ActualHeight > 0)
        {
            var bounds = Map.ViewRectToBoundingBox(new Rect(0, 0, Map.ActualWidth, Map.ActualHeight));
            viewportAware.UpdateViewPort(bounds.South, bounds.West, bounds.North, bounds.East, Map.ZoomLevel);
        }
    }
}
