/*
 * Ties a native map Marker to a screen geometry view model. ScreenGeometryVisual subscribes to the
 * view model's PropertyChanged, drops property names that don't matter to the visual, and runs the
 * handling on the main thread. MarkerVisual turns those changes into marker updates: position and
 * geometry changes move the marker, style and selection changes call the abstract UpdateMarker,
 * and visibility changes set Marker.Visible. Enable attaches the geometry before the marker, and
 * Disable and Dispose detach both. Theme changes also rebuild the marker through UpdateMarker.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Galsanex.Droid.Renderers;
using Galsanex.ViewModel.Map;
using Galsanex.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Galsanex.Droid.Map
{
    internal abstract class ScreenGeometryVisual : IDisposable
    {
        /// <summary>
        /// The setter moves the PropertyChanged subscription from the old view model to the new
        /// one, so only the current view model triggers handlers. Assigning the same instance again
        /// does nothing, so no duplicate subscription is made.
        /// </summary>
        public ScreenGeometryViewModel GeometryViewModel
        {
            get => _geometryViewModel;
            protected internal set
            {
                if (GeometryViewModel == value)
                {
                    return;
                }
                if (GeometryViewModel != null)
                {
                    GeometryViewModel.PropertyChanged -= OnGeometryViewModelPropertyChanged;
                }
                _geometryViewModel = value;
                if (_geometryViewModel != null)
                {
                    _geometryViewModel.PropertyChanged += OnGeometryViewModelPropertyChanged;
                }
            }
        }
        /// <summary>
        /// This is false while no view model is attached.
        /// </summary>
        internal virtual bool IsVisible => GeometryViewModel?.IsVisible ?? false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void InvalidateVisual();

        /// <summary>
        /// Attaching the current geometry again returns without invalidating, and a null geometry
        /// throws. A new geometry runs the change hook first and then invalidates.
        /// </summary>
        protected void AttachGeometry(ScreenGeometryViewModel geometry)
        {
            if (GeometryViewModel == geometry)
            {
                return;
            }
            GeometryViewModel = geometry ?? throw new ArgumentNullException(nameof(geometry));

            if (GeometryViewModel != null)
            {
                OnGeometryViewModelChanged(GeometryViewModel);
            }
            InvalidateVisual();
        }

        protected virtual void OnGeometryViewModelChanged(ScreenGeometryViewModel geometry)
        {
        }

        protected void DetachGeometry()
        {
            if (GeometryViewModel == null)
            {
                return;
            }
            GeometryViewModel = null;
            InvalidateVisual();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
            DetachGeometry();
        }

        /// <summary>
        /// At this level only IsVisible triggers a redraw. Subclasses handle more names and call
        /// this afterwards.
        /// </summary>
        protected virtual Task OnViewModelPropertyChange(string propertyName)
        {
            if (propertyName == nameof(ScreenGeometryViewModel.IsVisible))
            {
                InvalidateVisual();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Names for which this returns false are dropped in the handler before any switch to the
        /// main thread.
        /// </summary>
        protected virtual bool IsViewModelPropertyRelevantToVisual(string propertyName)
        {
            return propertyName == nameof(ScreenGeometryViewModel.IsVisible)
                || propertyName == nameof(ScreenGeometryViewModel.Geometry);
        }

        private ScreenGeometryViewModel _geometryViewModel;

        /// <summary>
        /// When already on the main thread the handler runs directly; otherwise it is marshalled
        /// through InvokeOnMainThreadAsync. Nothing after the await needs the main thread, so
        /// ConfigureAwait(false) is used.
        /// </summary>
        private async void OnGeometryViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!IsViewModelPropertyRelevantToVisual(e.PropertyName))
            {
                return;
            }
            if (MainThread.IsMainThread)
            {
                await OnViewModelPropertyChange(e.PropertyName).ConfigureAwait(false);
            }
            else
            {
                await MainThread.InvokeOnMainThreadAsync(() => OnViewModelPropertyChange(e.PropertyName))
                    .ConfigureAwait(false);
            }
        }
    }

    internal abstract class MarkerVisual : ScreenGeometryVisual, IAppThemeAware
    {
        public Marker Marker { get; private set; }
        public MarkerOptions MarkerOptions { get; private set; }
        public string MarkerId => Marker?.Id;
        private AppTheme _theme;

        protected MarkerVisual(MarkerOptions options)
        {
            MarkerOptions = options;
        }

        /// <summary>
        /// Passing the same marker returns early, and null throws. A new marker gets its position
        /// from the geometry and then its appearance and visibility.
        /// </summary>
        protected void AttachMarker(Marker marker)
        {
            if (marker == Marker)
            {
                return;
            }
            Marker = marker ?? throw new ArgumentNullException(nameof(marker));
            if (Marker != null)
            {
                OnMarkerChanged(Marker);
            }
            UpdateMarker();
            UpdateVisibility();
        }

        public void Disable()
        {
            DetachGeometry();
            DetachMarker();
        }

        /// <summary>
        /// The geometry must be attached first, because AttachMarker goes through OnMarkerChanged
        /// to InvalidateMarkerPosition, which reads GeometryViewModel without a null check.
        /// </summary>
        public void Enable(Marker marker, ScreenGeometryViewModel geometry)
        {
            AttachGeometry(geometry);
            AttachMarker(marker);
        }

        protected virtual void OnMarkerChanged(Marker marker)
        {
            InvalidateMarkerPosition(GeometryViewModel);
        }

        /// <summary>
        /// After the specific update, the base method also runs InvalidateVisual for IsVisible. A
        /// visible marker therefore gets UpdateVisibility followed by a full UpdateMarker.
        /// </summary>
        protected override Task OnViewModelPropertyChange(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(ScreenGeometryViewModel.Position):
                case nameof(ScreenGeometryViewModel.Geometry):
                    InvalidateMarkerPosition(GeometryViewModel);
                    break;
                case "ShowIcon":
                case nameof(ScreenGeometryViewModel.IsSelected):
                case nameof(ScreenGeometryViewModel.Icon):
                case nameof(ScreenGeometryViewModel.IsShapeIcon):
                case nameof(ScreenGeometryViewModel.ShapeIconType):
                case nameof(ScreenGeometryViewModel.StyleData):
                case nameof(ScreenGeometryViewModel.Color):
                    UpdateMarker();
                    break;
                case nameof(ScreenGeometryViewModel.IsVisible):
                    UpdateVisibility();
                    break;
                default:
                    break;
            }
            return base.OnViewModelPropertyChange(propertyName);
        }

        protected override bool IsViewModelPropertyRelevantToVisual(string propertyName)
        {
            return base.IsViewModelPropertyRelevantToVisual(propertyName)
                || propertyName == nameof(ScreenGeometryViewModel.Position)
                || propertyName == nameof(ScreenGeometryViewModel.Geometry)
                || propertyName == "ShowIcon"
                || propertyName == nameof(ScreenGeometryViewModel.IsSelected)
                || propertyName == nameof(ScreenGeometryViewModel.Icon)
                || propertyName == nameof(ScreenGeometryViewModel.IsShapeIcon)
                || propertyName == nameof(ScreenGeometryViewModel.ShapeIconType)
                || propertyName == nameof(ScreenGeometryViewModel.StyleData)
                || propertyName == nameof(ScreenGeometryViewModel.Color);
        }

        /// <summary>
        /// The marker position is only updated here when on the main thread, while visibility is
        /// updated on any thread.
        /// </summary>
        protected override void OnGeometryViewModelChanged(ScreenGeometryViewModel geometry)
        {
            if (MainThread.IsMainThread)
            {
                InvalidateMarkerPosition(geometry);
            }
            UpdateVisibility();
            base.OnGeometryViewModelChanged(geometry);
        }

        /// <summary>
        /// Latitude is compared with Y and longitude with X. A null position leaves the marker
        /// where it is. Because the tolerance is float.Epsilon, any real difference moves the
        /// marker: for example, 10.0 against 10.00001 triggers a new LatLng.
        /// </summary>
        protected void InvalidateMarkerPosition(ScreenGeometryViewModel geometry)
        {
            var marker = Marker;
            if (marker == null)
            {
                return;
            }
            var position = geometry.GetPosition();
            if (position == null)
            {
                return;
            }
            if (marker.Position == null)
            {
                marker.Position = position.ToLatLng();
                return;
            }
            if (Math.Abs(marker.Position.Latitude - position.Y) > float.Epsilon
                || Math.Abs(marker.Position.Longitude - position.X) > float.Epsilon)
            {
                // A new LatLng is assigned, so the new position reaches the native marker through
                // the setter.
                marker.Position = position.ToLatLng();
            }
        }

        /// <summary>
        /// The options are cleared as well, so MarkerOptions is null after Disable or Dispose.
        /// </summary>
        protected void DetachMarker()
        {
            Marker = null;
            MarkerOptions = null;
        }

        /// <summary>
        /// Setting the same theme again skips the rebuild.
        /// </summary>
        public AppTheme Theme
        {
            get => _theme;
            set
            {
                if (_theme == value)
                {
                    return;
                }
                _theme = value;
                UpdateMarker();
            }
        }

        /// <summary>
        /// The base call detaches the geometry while the marker is still attached, so its
        /// InvalidateVisual can still reach the marker. After that, CancelGlide is called on the
        /// marker and the marker is detached.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposing)
            {
                return;
            }
            Marker?.CancelGlide();
            DetachMarker();
        }

        /// <summary>
        /// Visible is written only when it differs from IsVisible, so repeated calls leave the
        /// native marker alone.
        /// </summary>
        protected void UpdateVisibility()
        {
            var marker = Marker;
            if (marker == null)
            {
                return;
            }

            if (marker.Visible != IsVisible)
            {
                marker.Visible = IsVisible;
            }
        }

        protected abstract void UpdateMarker();

        /// <summary>
        /// A visible marker is fully rebuilt by UpdateMarker. A hidden one is only hidden, without
        /// rebuilding its appearance.
        /// </summary>
        protected override void InvalidateVisual()
        {
            var marker = Marker;
            if (marker == null)
            {
                return;
            }
            if (IsVisible)
            {
                UpdateMarker();
                return;
            }
            UpdateVisibility();
        }
    }
}
