/*
 * Draws a GNSS position on a Google Map as an optional icon marker plus a translucent circle whose
 * radius is the estimated horizontal error. It also supplies an info window that shows the
 * formatted coordinates and accuracy. SetLocation, the visibility, format and unit setters, and
 * the camera-idle hook all lead to one sync routine, which reads the latest stored values and runs
 * on the main thread before touching the map objects. The marker exists only when a MarkerManager
 * is passed in, while the circle always exists. A theme change reloads the icon and refreshes an
 * open info window, and Dispose clears and releases both collections.
 */
using System;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Gms.Maps.Utils.Collections;
using Android.OS;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using LorroMex.Units;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Galsanex.Droid.Renderers;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Views.Map;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AngularPositionFormat = Galsanex.ViewModel.AngularPositionFormat;
using TypefaceStyle = Android.Graphics.TypefaceStyle;
using View = Android.Views.View;

namespace Galsanex.Droid.Map
{
    internal sealed class MyLocationMarker : IDisposable, ICameraAware, IAppThemeAware
    {
        /// <summary>
        /// This is the same RGB as MyLocationFill with an alpha byte in front, because
        /// Color.FromHex reads eight digits as ARGB. The result is a see-through error circle.
        /// </summary>
        private static readonly Color EheMarkerFill = Color.FromHex("#4C80D8FF");
        private static readonly Color MyLocationFill = Color.FromHex("#80D8FF");

        /// <summary>
        /// The collections are created from the managers passed in and owned here, so Dispose
        /// clears only these overlays and leaves the rest of the map alone.
        /// </summary>
        private readonly CircleManager.Collection _circleCollection;
        private readonly Context _context;
        private readonly Circle _eheMarker;
        private readonly MarkerManager.Collection _markerCollection;
        private readonly Marker _myLocationMarker;

        private AngularPositionFormat _coordinateDisplayFormat;

        /// <summary>
        /// Holds the latest value from SetLocation. Null hides both overlays and makes the info
        /// window return no content.
        /// </summary>
        private GnssPosition _currentLocation;
        private bool _isVisible;
        private AppTheme _theme;
        private UnitSystem _unitSystem;

        /// <summary>
        /// Both overlays start hidden at 0,0 and appear only through a sync, once a location is set
        /// and IsVisible is true. A given circleFillColor is parsed with Color.FromHex; without
        /// one, the translucent default is used.
        /// </summary>
        public MyLocationMarker(Context context, CircleManager circleManager,
            MarkerManager markerManager = null, string circleFillColor = null)
        {
            _context = context;
            _circleCollection = circleManager.NewCollection();

            if (markerManager != null)
            {
                _markerCollection = markerManager.NewCollection();
                _markerCollection.SetInfoWindowAdapter(new MyLocationInfoWindowAdapter(this));
                var markerOptions = new MarkerOptions();
                markerOptions.SetPosition(new LatLng(0, 0));
                markerOptions.Visible(false);
                markerOptions.SetTitle(StringResources.CurrentLocation);
                // Z index 701 keeps the icon just above the error circle at 700.
                markerOptions.InvokeZIndex(701);
                // Anchor in the center of the icon
                markerOptions.Anchor(0.5f, 0.5f);
                _myLocationMarker = _markerCollection.AddMarker(markerOptions);
                // The icon is loaded with Theme, which still holds the default AppTheme value
                // here. The Theme setter reloads the icon when a different theme is assigned.
                _myLocationMarker.LoadWithGlide(new IconMapMarkerOptions(AppIcon.MyLocationIndicator,
                    MyLocationFill, 1, MapMarkerState.Normal, Theme), context);
            }

            var circleOptions = new CircleOptions();
            circleOptions.InvokeCenter(new LatLng(0, 0));
            circleOptions.Visible(false);
            var color = circleFillColor == null ? EheMarkerFill : Color.FromHex(circleFillColor);
            circleOptions.InvokeFillColor(color.ToAndroid());
            circleOptions.InvokeStrokeColor(Android.Graphics.Color.Transparent);
            circleOptions.InvokeStrokeWidth(0);
            circleOptions.InvokeZIndex(700);
            circleOptions.Clickable(false);
            _eheMarker = _circleCollection.AddCircle(circleOptions);
        }

        /// <summary>
        /// Each of these setters stores the value and resyncs even when the value is unchanged, so
        /// the marker and an open info window pick up the new format, visibility or units.
        /// </summary>
        public AngularPositionFormat CoordinateDisplayFormat
        {
            get => _coordinateDisplayFormat;
            set
            {
                _coordinateDisplayFormat = value;
                SyncCurrentLocation();
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                _isVisible = value;
                SyncCurrentLocation();
            }
        }

        public UnitSystem UnitSystem
        {
            get => _unitSystem;
            set
            {
                _unitSystem = value;
                SyncCurrentLocation();
            }
        }

        public AppTheme Theme
        {
            get => _theme;
            set
            {
                // An equal theme returns early and skips reloading the icon bitmap.
                if (_theme == value)
                {
                    return;
                }

                _theme = value;
                _myLocationMarker?.LoadWithGlide(new IconMapMarkerOptions(AppIcon.MyLocationIndicator,
                    MyLocationFill, 1, MapMarkerState.Normal, _theme), _context);

                // Showing an open info window again makes the adapter rebuild its content, which
                // applies the new theme's colors.
                if (_myLocationMarker?.IsInfoWindowShown ?? false)
                {
                    _myLocationMarker.ShowInfoWindow();
                }
            }
        }

        public void OnCameraChange(CameraPosition cameraPosition)
        {
        }

        /// <summary>
        /// Camera movement needs no work here; the overlays are resynced only once the camera is
        /// idle.
        /// </summary>
        public void OnCameraIdle()
        {
            SyncCurrentLocation();
        }

        /// <summary>
        /// Markers are cleared and the adapter is detached before the collections are disposed,
        /// because the adapter holds a reference back to this object.
        /// </summary>
        public void Dispose()
        {
            _circleCollection.Clear();
            _markerCollection?.Clear();
            _markerCollection?.SetInfoWindowAdapter(null);
            _markerCollection?.Dispose();
            _circleCollection.Dispose();
        }

        public void SetLocation(GnssPosition location)
        {
            _currentLocation = location;
            SyncCurrentLocation();
        }
        
        /// <summary>
        /// The posted lambda reads _currentLocation and IsVisible when it runs, not when it is
        /// queued, so a deferred sync uses the latest values.
        /// </summary>
        private void SyncCurrentLocation()
        {
            if (MainThread.IsMainThread)
            {
                SyncCurrentLocation(_currentLocation, IsVisible);
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() => SyncCurrentLocation(_currentLocation, IsVisible));
            }
        }

        private void SyncCurrentLocation(GnssPosition location, bool isVisible)
        {
            if (location == null || !isVisible)
            {
                if (_myLocationMarker != null)
                {
                    _myLocationMarker.Visible = false;
                }

                _eheMarker.Visible = false;
                return;
            }

            // A missing horizontal error counts as 0, which hides the circle below while the
            // marker stays shown.
            var horizontalError = location.Accuracy.EstimatedHorizontalError ?? 0;
            if (_myLocationMarker != null)
            {
                _myLocationMarker.Visible = true;
                // Position is written only when LatLngExtensions reports a difference from the
                // GNSS position.
                if (!LatLngExtensions.Equals(_myLocationMarker.Position, location))
                {
                    _myLocationMarker.Position = location.ToLatLng();
                }

                // An open info window is shown again so that its text is rebuilt for the new
                // location.
                if (_myLocationMarker.IsInfoWindowShown)
                {
                    _myLocationMarker.ShowInfoWindow();
                }
            }

            // Circle radius is in meters, so the error is used directly as meters. For example, an
            // error of 12.5 gives a 12.5 m circle, while 0 or a negative value hides the circle.
            if (horizontalError <= 0)
            {
                _eheMarker.Visible = false;
                return;
            }

            _eheMarker.Center = location.ToLatLng();
            _eheMarker.Radius = horizontalError;
            _eheMarker.Visible = true;
        }

        /// <summary>
        /// GetInfoWindow returns null to keep the default window frame, and GetInfoContents
        /// supplies the body. The views are built once and reused on every later call.
        /// </summary>
        private sealed class MyLocationInfoWindowAdapter : Java.Lang.Object, GoogleMap.IInfoWindowAdapter
        {
            private readonly MyLocationMarker _myLocationMarker;

            private TextView _accuracy;
            private AppTheme _activeTheme;

            private TextView _location;
            private LinearLayout _root;

            private TextView _title;

            public MyLocationInfoWindowAdapter(MyLocationMarker myLocationMarker)
            {
                _myLocationMarker = myLocationMarker;
            }

            public View GetInfoContents(Marker marker)
            {
                // With no stored location there is no content. Returning null here lets the map
                // fall back to its default content.
                var location = _myLocationMarker._currentLocation;
                if (location == null)
                {
                    return null;
                }

                var theme = _myLocationMarker.Theme;

                // The view tree is built lazily on the first call and then kept; later calls only
                // update colors and text.
                if (_root == null)
                {
                    _root = new LinearLayout(_myLocationMarker._context);
                    _root.LayoutParameters =
                        new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                    _root.Orientation = Orientation.Vertical;
                    _root.SetBackgroundColor(AppThemeHelper.GetInverseThemeSurfaceColor(theme).ToAndroid());
                    _root.SetPadding(4, 4, 4, 4);

                    _title = new TextView(_myLocationMarker._context);
                    _title.Text = StringResources.CurrentLocation;
                    _title.Gravity = GravityFlags.CenterHorizontal;
                    _title.LayoutParameters =
                        new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                    // SetSingleLine(false) combined with a max-line limit allows wrapping, but
                    // caps the title at one line and the location at two.
                    _title.SetSingleLine(false);
                    _title.SetMaxLines(1);
                    _title.SetTextSize(ComplexUnitType.Sp, 14);
                    _title.SetTypeface(FontHelper.GetTypeface(ResourceKeys.MapLabelFontFamily), TypefaceStyle.Bold);
                    _title.SetTextColor(AppThemeHelper.GetInverseThemeTextColor(theme).ToAndroid());
                    _title.SetBackgroundColor(Color.Transparent.ToAndroid());

                    _location = new TextView(_myLocationMarker._context);
                    _location.Gravity = GravityFlags.CenterHorizontal;
                    _location.LayoutParameters =
                        new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                    _location.SetSingleLine(false);
                    _location.SetMaxLines(2);
                    _location.SetTextSize(ComplexUnitType.Sp, 14);
                    _location.SetTypeface(FontHelper.GetTypeface(ResourceKeys.MapLabelFontFamily), TypefaceStyle.Normal);
                    _location.SetTextColor(AppThemeHelper.GetInverseThemeTextColor(theme).ToAndroid());
                    _location.SetBackgroundColor(Color.Transparent.ToAndroid());

                    // JustificationMode exists only from API 26, so older devices skip this step.
                    if ((int)Build.VERSION.SdkInt >= 26)
                    {
                        _location.JustificationMode = JustificationMode.InterWord;
                    }

                    _accuracy = new TextView(_myLocationMarker._context);
                    _accuracy.Gravity = GravityFlags.CenterHorizontal;
                    _accuracy.LayoutParameters =
                        new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                    _accuracy.SetSingleLine(false);
                    _accuracy.SetMaxLines(1);
                    _accuracy.SetTextSize(ComplexUnitType.Sp, 14);
                    _accuracy.SetTypeface(FontHelper.GetTypeface(ResourceKeys.MapLabelFontFamily), TypefaceStyle.Normal);
                    _accuracy.SetTextColor(AppThemeHelper.GetInverseThemeTextColor(theme).ToAndroid());
                    _accuracy.SetBackgroundColor(Color.Transparent.ToAndroid());

                    if ((int)Build.VERSION.SdkInt >= 26)
                    {
                        _accuracy.JustificationMode = JustificationMode.InterWord;
                    }

                    // Records the theme the views were colored for, so the check below recolors
                    // them only after a change.
                    _activeTheme = theme;

                    _root.AddView(_title);
                    _root.AddView(_location);
                    _root.AddView(_accuracy);
                }

                if (_activeTheme != theme)
                {
                    _root.SetBackgroundColor(AppThemeHelper.GetInverseThemeSurfaceColor(theme).ToAndroid());
                    _title.SetTextColor(AppThemeHelper.GetInverseThemeTextColor(theme).ToAndroid());
                    _location.SetTextColor(AppThemeHelper.GetInverseThemeTextColor(theme).ToAndroid());
                    _accuracy.SetTextColor(AppThemeHelper.GetInverseThemeTextColor(theme).ToAndroid());
                    _activeTheme = theme;
                }

                // The text is set on every call, so each re-show reflects the current location,
                // format and units.
                _location.Text = location.ToDisplayString(_myLocationMarker.CoordinateDisplayFormat, _myLocationMarker.UnitSystem);
                var accuracy = location.ToAccuracyDisplayString(_myLocationMarker.UnitSystem);
                // A null or empty accuracy string leaves this line blank instead of showing a bare
                // label.
                _accuracy.Text = string.IsNullOrEmpty(accuracy) ? null : StringResources.Accuracy + ": " + accuracy;

                return _root;
            }

            public View GetInfoWindow(Marker marker)
            {
                return null;
            }
        }
    }
}
