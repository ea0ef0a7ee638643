using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galsanex.ViewModel.Georeferencing;

namespace Galsanex.Wpf.Views.Georeferencing;

/// <summary>
/// Hosts the georeference image surface: a pannable, zoomable image canvas with GCP markers and a magnifier.
/// Clicking the image in image mode sets the image point of the active GCP.
/// </summary>
public partial class GeoreferenceImagePanel : UserControl
{
    private const double ZoomMin = 0.5;
    private const double ZoomMax = 20;
    private const double ZoomStep = 1.2;
    private const double MagnifierMagnification = 5;
    private const double MarkerSize = 32;

    private GeoreferenceImageViewModel? _viewModel;
    private BitmapSource? _loadedImage;
    private bool _imageLoaded;
    private bool _canvasHandlersAttached;

    private readonly Dictionary<GcpItemViewModel, FrameworkElement> _markers = new();
    private readonly HashSet<GcpItemViewModel> _subscribedGcps = new();

    private double _zoomLevel = 1.0;
    private double _baseScale = 1.0;

    private bool _isPanning;
    private bool _isPressed;
    private Point _pressStart; // viewport coords within ImageScrollViewer
    private double _panStartOffsetH;
    private double _panStartOffsetV;
    private GcpItemViewModel? _draggingGcp;

    private bool _magnifierEnabled = true;

    public GeoreferenceImagePanel()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        SizeChanged += OnPanelSizeChanged;
    }

    public void ToggleMagnifier()
    {
        _magnifierEnabled = !_magnifierEnabled;
        if (!_magnifierEnabled) Magnifier.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The effective scale from source pixels to canvas units. For example, a base of 0.8 at zoom 2
    /// gives 1.6.
    /// </summary>
    private double Scale => _baseScale * _zoomLevel;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.Gcps.CollectionChanged -= OnGcpsChanged;
            UnsubscribeGcps();
        }

        _viewModel = e.NewValue as GeoreferenceImageViewModel;
        _imageLoaded = false;

        if (_viewModel != null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.Gcps.CollectionChanged += OnGcpsChanged;
            ResubscribeGcps();
            // Deferred through the dispatcher so layout has run first. ComputeBaseScale skips the
            // fit while the container still has zero size.
            Dispatcher.BeginInvoke(new Action(TryLoadImage));
        }
    }

    private void ResubscribeGcps()
    {
        UnsubscribeGcps();
        if (_viewModel == null) return;

        foreach (var vm in _viewModel.Gcps)
        {
            vm.PropertyChanged += OnGcpPropertyChanged;
            _subscribedGcps.Add(vm);
        }
    }

    private void UnsubscribeGcps()
    {
        foreach (var vm in _subscribedGcps)
            vm.PropertyChanged -= OnGcpPropertyChanged;
        _subscribedGcps.Clear();
    }

    private void OnGcpPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(GcpItemViewModel.HasImagePoint):
            case nameof(GcpItemViewModel.IsActive):
            case nameof(GcpItemViewModel.ResidualState):
                // Only these properties change a marker's presence or appearance. The rebuild is
                // queued rather than run inside the notification.
                Dispatcher.BeginInvoke(new Action(UpdateAllMarkers));
                break;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(GeoreferenceImageViewModel.Message):
                Dispatcher.BeginInvoke(new Action(TryLoadImage));
                break;
            case nameof(GeoreferenceImageViewModel.ActiveGcp):
            case nameof(GeoreferenceImageViewModel.RmsePixels):
                Dispatcher.BeginInvoke(new Action(UpdateAllMarkers));
                break;
        }
    }

    private void OnGcpsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Collection change details are not inspected. Every GCP is resubscribed, and clearing
        // _subscribedGcps first keeps the handlers from stacking.
        ResubscribeGcps();
        Dispatcher.BeginInvoke(new Action(UpdateAllMarkers));
    }

    private void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Resizing recomputes the fit but keeps the zoom factor, so the displayed Scale changes
        // with the panel size.
        if (_imageLoaded)
        {
            ComputeBaseScale();
            ApplyZoom();
        }
    }

    /// <summary>
    /// Loads the source image (without file locking) and wires up the canvas-based image and magnifier.
    /// </summary>
    private void TryLoadImage()
    {
        // Loading runs only once per view model. The canvas handlers below are attached only on
        // the first load. Any later Message change is ignored once an image is shown.
        if (_imageLoaded || _viewModel?.Message?.ImageFile == null) return;

        var path = _viewModel.Message.ImageFile.FullPath;
        if (!File.Exists(path)) return;

        var bitmap = new BitmapImage();
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            bitmap.BeginInit();
            // OnLoad reads the whole stream before the using block closes it, so the image file is
            // not kept locked after loading.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Freezing makes the bitmap immutable, so the same instance can back both the Image
            // and the magnifier's VisualBrush.
            bitmap.Freeze();
        }

        _loadedImage = bitmap;

        SourceImage.Source = _loadedImage;
        MagnifierSurface.Fill = new VisualBrush(SourceImage)
        {
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill
        };

        if (!_canvasHandlersAttached)
        {
            ImageCanvas.MouseLeftButtonDown += OnCanvasMouseLeftButtonDown;
            ImageCanvas.MouseLeftButtonUp += OnCanvasMouseLeftButtonUp;
            ImageCanvas.MouseMove += OnCanvasMouseMove;
            ImageCanvas.MouseLeave += OnCanvasMouseLeave;
            ImageScrollViewer.PreviewMouseWheel += OnScrollViewerPreviewMouseWheel;
            _canvasHandlersAttached = true;
        }

        _imageLoaded = true;
        _zoomLevel = 1.0;
        ComputeBaseScale();
        ApplyZoom();
    }

    private void ComputeBaseScale()
    {
        if (_loadedImage == null) return;

        var containerWidth = ImageContainer.ActualWidth;
        var containerHeight = ImageContainer.ActualHeight;
        if (containerWidth <= 0 || containerHeight <= 0) return;

        // The fit scale shows the whole image in the container. A 1000x500 image in an 800x600
        // container gets min(0.8, 1.2) = 0.8.
        _baseScale = Math.Min(
            containerWidth / _loadedImage.PixelWidth,
            containerHeight / _loadedImage.PixelHeight);
    }

    /// <summary>
    /// Sizes the canvas and image for the current zoom level and repositions markers.
    /// </summary>
    private void ApplyZoom()
    {
        if (_loadedImage == null) return;

        var scaledWidth = _loadedImage.PixelWidth * Scale;
        var scaledHeight = _loadedImage.PixelHeight * Scale;

        SourceImage.Width = scaledWidth;
        SourceImage.Height = scaledHeight;
        ImageCanvas.Width = scaledWidth;
        ImageCanvas.Height = scaledHeight;

        // The percentage is relative to source pixels (Scale), not to the fitted view. A fitted
        // 0.8 at zoom 1 shows "80%".
        ZoomLevelText.Text = $"{(int)(Scale * 100)}%";

        UpdateAllMarkers();
    }

    private void OnScrollViewerPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        e.Handled = true;

        // Preserve focal point: compute relative position under cursor
        var viewportPos           = e.GetPosition(ImageScrollViewer);
        // The cursor position is kept as a fraction of the canvas size so it can be mapped back
        // after resizing. An offset of 100 plus a cursor X of 200 on a width of 1000 gives 0.3.
        // After zooming to a width of 1200, the view scrolls to 0.3 * 1200 - 200 = 160.
        var relativeCanvasX       = (ImageScrollViewer.HorizontalOffset + viewportPos.X) / ImageCanvas.Width;
        var relativeCanvasY       = (ImageScrollViewer.VerticalOffset + viewportPos.Y) / ImageCanvas.Height;

        // Each wheel notch multiplies or divides the zoom by 1.2, clamped to the 0.5 to 20 range.
        // The clamp applies to the zoom factor, not to the displayed Scale.
        _zoomLevel = e.Delta > 0
            ? Math.Min(_zoomLevel * ZoomStep, ZoomMax)
            : Math.Max(_zoomLevel / ZoomStep, ZoomMin);

        ApplyZoom();

        // Restore focal point after layout updates
        ImageScrollViewer.UpdateLayout();
        ImageScrollViewer.ScrollToHorizontalOffset(relativeCanvasX * ImageCanvas.Width - viewportPos.X);
        ImageScrollViewer.ScrollToVerticalOffset(relativeCanvasY * ImageCanvas.Height - viewportPos.Y);
    }

    /// <summary>
    /// Begins a left-button interaction: pan the image when dragged, or place an image point when the button is
    /// released without dragging. Marker dragging is captured by the marker handler instead.
    /// </summary>
    private void OnCanvasMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A marker press sets _draggingGcp and marks the event handled, so the canvas must not
        // also start a pan or click cycle.
        if (_viewModel == null || _loadedImage == null || _draggingGcp != null) return;

        _isPressed = true;
        _isPanning = false;
        // The press is recorded in viewport coordinates because they stay fixed while the content
        // scrolls. Canvas coordinates would shift under the cursor during a pan and feed back into
        // the offset.
        _pressStart = e.GetPosition(ImageScrollViewer);
        _panStartOffsetH = ImageScrollViewer.HorizontalOffset;
        _panStartOffsetV = ImageScrollViewer.VerticalOffset;
        ImageCanvas.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Completes marker dragging or the press/release cycle: place an image point on a lone click, or stop
    /// panning if the mouse was dragged past the system threshold.
    /// </summary>
    private void OnCanvasMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // End marker drag and move the GCP's image point
        if (_draggingGcp is { } gcp && _viewModel != null)
        {
            // Dropping outside the image leaves the GCP's image point unchanged. The rebuild below
            // then puts the marker back at its old position.
            var (pixelX, pixelY) = ToPixelCoordinates(e.GetPosition(ImageCanvas));
            if (IsInsideImage(pixelX, pixelY))
                _viewModel.MoveImagePoint(gcp, pixelX, pixelY);

            // This must be cleared before UpdateAllMarkers, which returns without rebuilding while
            // a drag is in progress.
            _draggingGcp = null;
            UpdateAllMarkers();
            ImageCanvas.ReleaseMouseCapture();
            e.Handled = true;
            return;
        }

        // End a canvas press, distinguishing click (place point) from drag (pan)
        if (!_isPressed) return;

        _isPressed = false;
        ImageCanvas.ReleaseMouseCapture();
        ImageCanvas.Cursor = Cursors.Cross;
        e.Handled = true;

        if (_isPanning)
        {
            _isPanning = false;
            return;
        }

        // Single click — set image point for the active GCP
        if (_viewModel != null && _loadedImage != null)
        {
            var (pixelX, pixelY) = ToPixelCoordinates(e.GetPosition(ImageCanvas));
            if (IsInsideImage(pixelX, pixelY))
                _viewModel.PlaceImagePoint(pixelX, pixelY);
        }
    }

    /// <summary>
    /// Pans the viewport once the left button has been dragged past the system threshold, repositions a
    /// dragged marker, and refreshes the magnifier.
    /// </summary>
    private void OnCanvasMouseMove(object sender, MouseEventArgs e)
    {
        // Switch to panning once mouse moves beyond the system drag threshold
        if (_isPressed)
        {
            var current = e.GetPosition(ImageScrollViewer);
            if (!_isPanning)
            {
                // Until either axis passes the system drag distance, the press still counts as a
                // click that places a point.
                if (Math.Abs(current.X - _pressStart.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(current.Y - _pressStart.Y) >= SystemParameters.MinimumVerticalDragDistance)
                {
                    _isPanning = true;
                    ImageCanvas.Cursor = Cursors.SizeAll;
                }
            }

            if (_isPanning)
            {
                // The offset is computed from the press start, not accumulated per move, so no
                // rounding drift builds up. The content follows the cursor, hence the subtraction.
                ImageScrollViewer.ScrollToHorizontalOffset(_panStartOffsetH - (current.X - _pressStart.X));
                ImageScrollViewer.ScrollToVerticalOffset(_panStartOffsetV - (current.Y - _pressStart.Y));
                Magnifier.Visibility = Visibility.Collapsed;
                return;
            }
        }

        // Reposition dragged marker to follow the cursor
        if (_draggingGcp is { } gcp && _markers.TryGetValue(gcp, out var marker))
        {
            var pos = e.GetPosition(ImageCanvas);
            Canvas.SetLeft(marker, pos.X - MarkerSize / 2);
            Canvas.SetTop(marker, pos.Y - MarkerSize / 2);
        }

        UpdateMagnifier(e);
    }

    private void OnCanvasMouseLeave(object sender, MouseEventArgs e)
    {
        Magnifier.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Updates the magnifier lens and positions it above and to the right of the cursor.
    /// </summary>
    private void UpdateMagnifier(MouseEventArgs e)
    {
        // The lens shows only in the image step. Toggling it back on has no effect until the next
        // mouse move.
        if (!_magnifierEnabled || _loadedImage == null || _viewModel?.IsImageStep != true)
        {
            Magnifier.Visibility = Visibility.Collapsed;
            return;
        }

        var canvasPos = e.GetPosition(ImageCanvas);
        var containerPos = e.GetPosition(ImageContainer);
        // The 160-unit lens samples 160 / 5 = 32 canvas units, giving a 5x view of what is under
        // the cursor.
        var sampleSize = Magnifier.Width / MagnifierMagnification;

        ((VisualBrush)MagnifierSurface.Fill).Viewbox = new Rect(
            canvasPos.X - sampleSize / 2,
            canvasPos.Y - sampleSize / 2,
            sampleSize,
            sampleSize);

        // The lens sits 18 units right of the cursor and 18 units above it. It is positioned by
        // margin within the top-left aligned container.
        Magnifier.Margin = new Thickness(
            containerPos.X + 18,
            containerPos.Y - Magnifier.Height - 18,
            0, 0);
        Magnifier.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Converts a position on the displayed image canvas into source-image pixel coordinates.
    /// </summary>
    private (double PixelX, double PixelY) ToPixelCoordinates(Point canvasPosition) =>
        (canvasPosition.X / Scale, canvasPosition.Y / Scale);

    /// <summary>
    /// The bounds are inclusive, so a click exactly on the right or bottom edge yields a pixel
    /// coordinate equal to the width or height.
    /// </summary>
    private bool IsInsideImage(double pixelX, double pixelY) =>
        _loadedImage != null && pixelX >= 0 && pixelX <= _loadedImage.PixelWidth && pixelY >= 0 && pixelY <= _loadedImage.PixelHeight;

    /// <summary>
    /// Rebuilds marker visuals from the current GCP collection, positioned at each GCP's image point.
    /// </summary>
    private void UpdateAllMarkers()
    {
        // Don't rebuild markers mid-drag — OnCanvasMouseMove owns the position until drop
        if (_draggingGcp != null) return;

        // Only markers are removed. SourceImage stays in the canvas children.
        foreach (var marker in _markers.Values)
            ImageCanvas.Children.Remove(marker);

        _markers.Clear();

        if (_viewModel == null || _loadedImage == null) return;

        foreach (var gcp in _viewModel.Gcps.Where(g => g.HasImagePoint))
        {
            var marker = CreateMarker(gcp);
            // The non-null assertions rely on the HasImagePoint filter above. Markers are centred
            // on the point by offsetting half of MarkerSize.
            Canvas.SetLeft(marker, gcp.PixelX!.Value * Scale - MarkerSize / 2);
            Canvas.SetTop(marker, gcp.PixelY!.Value * Scale - MarkerSize / 2);
            ImageCanvas.Children.Add(marker);
            _markers[gcp] = marker;
        }
    }

    private FrameworkElement CreateMarker(GcpItemViewModel gcp)
    {
        var crosshair = GcpMarkerFactory.CreateCrosshair(gcp);
        crosshair.Cursor = Cursors.Hand;
        crosshair.MouseLeftButtonDown += OnMarkerMouseLeftButtonDown;
        return crosshair;
    }

    private void OnMarkerMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // This depends on the marker factory setting the GCP as the element's Tag. Without it, a
        // marker press falls through to the canvas.
        if (sender is FrameworkElement { Tag: GcpItemViewModel gcp })
        {
            _draggingGcp = gcp;
            // Capture goes to the canvas, not the marker, so the canvas move and up handlers
            // receive the drag even when the marker is rebuilt or the cursor leaves it.
            ImageCanvas.CaptureMouse();
            e.Handled = true;
        }
    }
}
