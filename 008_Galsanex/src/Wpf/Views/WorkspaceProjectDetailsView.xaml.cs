/*
 * Keeps a small map preview in step with the view model's position point. When the DataContext
 * changes, the view unhooks the old view model, tears down its preview and subscribes to the new
 * one. Each PositionPoint change reuses or creates a preview map view model, loads the point into
 * it and computes a box to zoom to. The zoom waits until the map host has a height. Zoom requests
 * the map raises itself are cancelled unless this view is applying its own box.
 */
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using GARRINIX.Devices;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using MapControl;
using Galsanex.Model;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Point = System.Windows.Point;

namespace Galsanex.Wpf.Views
{
    using BoundingBox = MapControl.BoundingBox;
    /// <summary>
    /// Interaction logic for WorkspaceProjectDetailsView.xaml
    /// </summary>
    public partial class WorkspaceProjectDetailsView : UserControl
    {
        private const double MapCornerRadius = 5.0;
    private WorkspaceProjectDetailsViewModel? _viewModel;
        private ProjectPositionPreviewMapViewModel? _previewMap;
        /// <summary>
        /// Box waiting to be zoomed to; it is kept until the map host has been laid out with a
        /// height above zero.
        /// </summary>
        private BoundingBox? _pendingBounds;
        /// <summary>
        /// Set once the pending box has been zoomed to, so later size changes do not zoom again.
        /// </summary>
        private bool _boundsApplied;
        /// <summary>
        /// True only during this view's own ZoomToBounds call, letting OnPreviewZoomToBounds pass
        /// that one through.
        /// </summary>
        private bool _applyingBounds;

        public WorkspaceProjectDetailsView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewModel is not null)
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

            // The old preview is torn down before the new view model is taken, so it cannot stay
            // bound to the map.
            TeardownPreview(_previewMap);

            _viewModel = e.NewValue as WorkspaceProjectDetailsViewModel;
            if (_viewModel is not null)
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            UpdatePositionPreview();
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only PositionPoint triggers a rebuild, and the update is run through InvokeOnUI
            // because it touches controls.
            if (e.PropertyName == nameof(WorkspaceProjectDetailsViewModel.PositionPoint))
                System.Mvvm.Current.InvokeOnUI(UpdatePositionPreview);
        }

        private void UpdatePositionPreview()
        {
            if (_viewModel?.PositionPoint is not Point2D point)
                return;

            if (_previewMap is null || _previewMap.IsDisposed)
            {
                _previewMap = new ProjectPositionPreviewMapViewModel(
                    App.Ioc.Get<IMapLayerService>(),
                    App.Ioc.Get<IGeoLocator>(),
                    _viewModel.Host.Storage,
                    _viewModel.App,
                    App.Ioc.Get<IAppSettings>(),
                    App.Ioc.Get<IGeometryMeasurements>(),
                    App.Ioc.Get<ILoggerFactory>());
                PositionMap.DataContext = _previewMap;
                // Removing before adding keeps the handler attached once, even when a preview is
                // recreated.
                PositionMap.PreviewZoomToBounds -= OnPreviewZoomToBounds;
                PositionMap.PreviewZoomToBounds += OnPreviewZoomToBounds;

                var preview = _previewMap;
                // The local copy makes teardown act on this preview, not whatever _previewMap
                // holds by the time the view model is disposed.
                Disposable.Create(() => TeardownPreview(preview)).DisposeWith(_viewModel);
            }

            _previewMap.Load(point, _viewModel.ProjectColor, _viewModel.ProjectIcon);

            _pendingBounds = ComputeBounds(point);
            // Clearing the flag lets each new point zoom again; if the host has no height yet,
            // OnMapHostSizeChanged applies it later.
            _boundsApplied = false;
            ApplyPendingBounds();
        }

        private void OnPreviewZoomToBounds(object? sender, ZoomToBoundsEventArgs e)
        {
            if (!_applyingBounds)
                e.Handled = true;
        }

        private void ApplyPendingBounds()
        {
            if (_pendingBounds is null || _boundsApplied || MapHost.ActualHeight <= 0)
                return;

            // Both flags are set before the zoom, and the finally block clears _applyingBounds
            // even if ZoomToBounds throws.
            _boundsApplied = true;
            _applyingBounds = true;
            try
            {
                PositionMap.ZoomToBounds(_pendingBounds, true);
            }
            finally
            {
                _applyingBounds = false;
            }
        }

        private static BoundingBox ComputeBounds(Point2D point)
        {
            // Y is the latitude and X the longitude, so spans of 0.004 and 0.006 around (X=10,
            // Y=50) give the box (49.998, 9.997, 50.002, 10.003).
            var (latSpan, lonSpan) = Utils.PositionUtils.GetPositionSpanDegrees(point.Y, 400);
            return new BoundingBox(
                point.Y - latSpan / 2,
                point.X - lonSpan / 2,
                point.Y + latSpan / 2,
                point.X + lonSpan / 2);
        }

        private void TeardownPreview(ProjectPositionPreviewMapViewModel? previewMap)
        {
            if (previewMap is null || previewMap.IsDisposed)
                return;

            previewMap.Dispose();

            System.Mvvm.Current.BeginInvokeOnUI(() =>
            {
                // Another preview may have been created before this queued callback runs; its
                // state is then left untouched.
                if (!ReferenceEquals(_previewMap, previewMap))
                    return;

                PositionMap.PreviewZoomToBounds -= OnPreviewZoomToBounds;
                PositionMap.DataContext = null;
                _previewMap = null;
                _pendingBounds = null;
                _boundsApplied = false;
            });
        }

        private void OnMapHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The clip reaches one corner radius below the bottom, so only the top corners show
            // rounded.
            MapHost.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, e.NewSize.Width, e.NewSize.Height + MapCornerRadius), 
                MapCornerRadius, 
                MapCornerRadius);
            ApplyPendingBounds();
        }
    }

}
