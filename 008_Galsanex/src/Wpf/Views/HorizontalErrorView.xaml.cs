/*
 * Draws a circle over a map showing the estimated horizontal error of the current GNSS position.
 * The control tracks its Map parent through OnVisualParentChanged and an ICurrentLocation view
 * model through DataContextChanged. Either a viewport change or a CurrentLocation change reruns
 * MapViewPortChanged, which posts work to the UI thread. That work moves the control to the
 * projected location and resizes the ellipse to map scale. The old map or view model is
 * unsubscribed before a new one is subscribed, so each holds at most one handler from this
 * control.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using MapControl;
using Microsoft.Extensions.Logging;
using Galsanex.Services;
using Galsanex.ViewModel.Map;
using PointExtensions = Galsanex.Wpf.Views.MapViews.Point2DExtensions;

namespace Galsanex.Wpf.Views
{
    public partial class HorizontalErrorView : UserControl
    {
        private readonly IMapCoordinateProjector _projector;
        private MapControl.Map _map;
        private ICurrentLocation _viewModel;

        public HorizontalErrorView()
        {
            InitializeComponent();
            this.DataContextChanged += this.OnDataContextChanged;
            // Without a container, _projector stays null and is passed on to ToLocation as null.
            if (App.Ioc is not null)
            {
                _projector = App.Ioc.Get<IMapCoordinateProjector>();
            }
        }

        /// <summary>
        /// Point in view coordinates that serves both as the ellipse centre and as the place where
        /// the map scale is sampled.
        /// </summary>
        public Point Center { get; set; }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);

            if (_map is not null)
            {
                _map.ViewportChanged -= OnMapViewPortChanged;
            }

            // Only a direct Parent that is a Map is tracked; any other parent leaves _map null, so
            // no viewport updates arrive.
            _map = this.Parent as MapControl.Map;

            if (_map is not null)
            {
                _map.ViewportChanged += OnMapViewPortChanged;
                // Refreshes at once so the circle is placed without waiting for the first viewport
                // change.
                MapViewPortChanged();
            }
        }

        private void OnMapViewPortChanged(object sender, ViewportChangedEventArgs e)
        {
            if (_viewModel?.IsDisposed == true)
            {
                return;
            }

            MapViewPortChanged();
        }

        private void MapViewPortChanged()
        {
            // Position and error are read on the calling thread, and the posted lambda uses these
            // captured values.
            GnssPosition position = _viewModel?.CurrentLocation;
            double? estimatedHorizontalError = position?.Accuracy?.EstimatedHorizontalError;

            System.Mvvm.Current.BeginInvokeOnUI(() =>
            {
                this.InvalidateLocation(position);

                // When accuracy or the error value is missing, the previous radius is left as it
                // was.
                if (estimatedHorizontalError.HasValue)
                {
                    this.InvalidateRadius(estimatedHorizontalError.Value);
                }
            });
        }

        private void InvalidateLocation(GnssPosition position)
        {
            if (position is null)
            {
                return;
            }

            var location = PointExtensions.ToLocation(position, _projector);

            // A projection that fails or yields NaN is logged, and the control stays at its
            // previous location.
            if (location is null || double.IsNaN(location.Latitude) || double.IsNaN(location.Longitude))
            {
                App.Logger.LogWarning("Could not project the horizontal error location for display");
                return;
            }

            // The location is set only when it differs, which avoids needless map layout passes.
            if (!location.Equals(MapPanel.GetLocation(this)))
            {
                MapPanel.SetLocation(this, location);
            }
        }

        private void InvalidateRadius(double estimatedHorizontalError)
        {
            if (_map is null)
            {
                return;
            }

            // When called from another thread, the method reruns itself synchronously on the map's
            // dispatcher and returns.
            if (!_map.Dispatcher.CheckAccess())
            {
                App.Logger.LogWarning("Could not invalidate current position radius from this thread");
                _map.Dispatcher.Invoke(() =>
                {
                    this.InvalidateRadius(estimatedHorizontalError);
                });
                return;
            }

            // Estimated horizontal error is provided in meters and should be displayed, to scale, in meters.
            Point p = _map.GetScale(_map.MapProjection.MapToLocation(_map.ViewTransform.ViewToMap(this.Center)));
            double diameter = estimatedHorizontalError * p.X;
            this.SetValues(diameter);
        }

        public void SetValues(double radius)
        {
            if (EllipsePath.Data is EllipseGeometry geometry)
            {
                // Center is unchanged and the radius differs by under 0.001, as with 10.0004
                // against 10, so the geometry is left alone.
                if (geometry.Center == this.Center && Math.Abs(geometry.RadiusX - radius) < 0.001)
                {
                    return;
                }

                // The existing geometry is updated in place, and both axes get the same value.
                geometry.Center = this.Center;
                geometry.RadiusX = geometry.RadiusY = radius;
            }
            else
            {
                // Runs the first time, or whenever Data holds something other than an
                // EllipseGeometry.
                EllipsePath.Data = new EllipseGeometry(this.Center, radius, radius);
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only CurrentLocation changes trigger a redraw. A failure while posting the work is
            // logged instead of being thrown to the view model.
            if (e.PropertyName == nameof(ICurrentLocation.CurrentLocation))
            {
                try
                {
                    System.Mvvm.Current.BeginInvokeOnUI(this.MapViewPortChanged);
                }
                catch (Exception ex)
                {
                    App.Logger.LogWarning(ex, ex.Message);
                }
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaches from the previous view model before attaching to a new one.
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            if (this.DataContext is ICurrentLocation viewModel)
            {
                _viewModel = viewModel;
                viewModel.PropertyChanged += OnViewModelPropertyChanged;
                this.MapViewPortChanged();
                return;
            }

            // With a non-ICurrentLocation DataContext, later refreshes get a null position, and
            // InvalidateLocation then returns early.
            _viewModel = null;
        }
    }
}
