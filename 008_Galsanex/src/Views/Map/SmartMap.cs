/*
 * Extends the Xamarin.Forms map with bindable camera state (bearing, tilt, zoom, centre,
 * viewport), five drawable item collections and display options, plus events for taps, touches,
 * viewport changes, scale and readiness. Values move both ways: bindings feed options and item
 * sources in, while the explicit ISmartMapController methods write the read-only state (loading,
 * ready, scale, theme) through private keys and raise the matching events. Programmatic camera
 * moves leave through MoveToRegion, which only raises RegionRequested for a listener to act on.
 * The reset commands write bearing and tilt directly from the constructor-built command delegates.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using DorneBex.Core.Units;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Internals;
using AppTheme = Xamarin.Essentials.AppTheme;

namespace Galsanex.Views.Map
{
    /// <summary>
    /// Map control extending the Xamarin.Forms map with bindable state and events
    /// that are driven by its platform renderer.
    /// </summary>
    public sealed class SmartMap : Xamarin.Forms.Maps.Map, ISmartMapController
    {
        /// <summary>
        /// Starts centred on latitude 0, longitude 0 with a span of 90 degrees of latitude by 180
        /// of longitude, a wide world view until the camera is changed.
        /// </summary>
        public SmartMap() : base(new MapSpan(new Xamarin.Forms.Maps.Position(0, 0), 90, 180))
        {
            // Each reset command does its work synchronously and returns an already completed
            // task, because AsyncCommand wants a Task-returning delegate; the value is written
            // straight into the bindable property rather than through the CLR setter.
            ResetBearingCommand = new AsyncCommand(() =>
            {
                SetValueCore(BearingProperty, 0);
                return Task.CompletedTask;
            });
            ResetTiltCommand = new AsyncCommand(() =>
            {
                SetValueCore(TiltProperty, 0);
                return Task.CompletedTask;
            });
            // Tilt is cleared before bearing, and each write is a separate property change, so
            // observers see two updates rather than one combined change.
            ResetBearingAndTiltCommand = new AsyncCommand(() =>
            {
                SetValueCore(TiltProperty, 0);
                SetValueCore(BearingProperty, 0);
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Tile source for the base layer; null by default and flowing only from the binding source
        /// into the control.
        /// </summary>
        public static readonly BindableProperty BaseMapLayerProperty = BindableProperty.Create(nameof(BaseMapLayer),
            typeof(MapTileLayerSource),
            typeof(SmartMap),
            null,
            BindingMode.OneWay);
        public MapTileLayerSource BaseMapLayer
        {
            get => (MapTileLayerSource)GetValue(BaseMapLayerProperty);
            set => SetValue(BaseMapLayerProperty, value);
        }
        
        public static readonly BindableProperty BearingProperty = BindableProperty.Create(nameof(Bearing),
            typeof(double),
            typeof(SmartMap),
            defaultBindingMode: BindingMode.TwoWay,
            coerceValue: (_, value) => Math.Max(0, Math.Min(360, Convert.ToDouble(value))));
        public double Bearing
        {
            get => (double)GetValue(BearingProperty);
            set => SetValue(BearingProperty, value);
        }
        
        /// <summary>
        /// Two-way by default, so a centre written on the control flows back to the bound source
        /// and a source value flows in.
        /// </summary>
        public static readonly BindableProperty CenterPositionProperty = BindableProperty.Create(nameof(CenterPosition),
            typeof(Point2D),
            typeof(SmartMap),
            defaultBindingMode: BindingMode.TwoWay);
        public Point2D CenterPosition
        {
            get => (Point2D)GetValue(CenterPositionProperty);
            set => SetValue(CenterPositionProperty, value);
        }


        /// <summary>
        /// Format for showing coordinates; null until a binding or caller supplies one.
        /// </summary>
        public static readonly BindableProperty CoordinateDisplayFormatProperty = BindableProperty.Create(
            nameof(CoordinateDisplayFormat),
            typeof(AngularPositionFormat),
            typeof(SmartMap),
            null,
            BindingMode.OneWay);
        public AngularPositionFormat CoordinateDisplayFormat
        {
            get => (AngularPositionFormat)GetValue(CoordinateDisplayFormatProperty);
            set => SetValue(CoordinateDisplayFormatProperty, value);
        }
                
        /// <summary>
        /// Read-only: only code holding this private key can write IsLoading, which in this class
        /// is UpdateIsLoading. OneWayToSource means a binding pushes the control's value out to the
        /// source and never reads from it.
        /// </summary>
        private static readonly BindablePropertyKey IsLoadingPropertyKey =
            BindableProperty.CreateReadOnly(nameof(IsLoading),
                typeof(bool),
                typeof(SmartMap),
                false,
                BindingMode.OneWayToSource);
        /// <summary>
        /// Public handle for binding to IsLoading; calling SetValue with it instead of the key
        /// throws, because the property is read-only.
        /// </summary>
        public static readonly BindableProperty IsLoadingProperty = IsLoadingPropertyKey.BindableProperty;
        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            private set => SetValue(IsLoadingPropertyKey, value);
        }
        
        /// <summary>
        /// Same read-only pattern as IsLoading; it starts false and the code here only ever sets it
        /// to true, in SendMapReady.
        /// </summary>
        private static readonly BindablePropertyKey IsMapReadyPropertyKey =
            BindableProperty.CreateReadOnly(nameof(IsMapReady),
                typeof(bool),
                typeof(SmartMap),
                false,
                BindingMode.OneWayToSource);
        public static readonly BindableProperty IsMapReadyProperty = IsMapReadyPropertyKey.BindableProperty;
        public bool IsMapReady
        {
            get => (bool)GetValue(IsMapReadyProperty);
            private set => SetValue(IsMapReadyPropertyKey, value);
        }
        
        /// <summary>
        /// Thickness order is left, top, right, bottom, so the default keeps 12 units clear on each
        /// side, 50 at the top and 20 at the bottom.
        /// </summary>
        public static readonly Thickness DefaultPadding = new Thickness(12, 50, 12, 20);
        /// <summary>
        /// Defaults to DefaultPadding; Thickness is a struct, so each read hands out a copy and the
        /// shared default cannot be changed through it.
        /// </summary>
        public static readonly BindableProperty MapPaddingProperty = BindableProperty.Create(
            nameof(MapPadding),
            typeof(Thickness),
            typeof(SmartMap),
            defaultValue: DefaultPadding,
            defaultBindingMode: BindingMode.OneWay
        );

        public Thickness MapPadding
        {
            get => (Thickness)GetValue(MapPaddingProperty);
            set => SetValue(MapPaddingProperty, value);
        }

        
        /// <summary>
        /// Read-only scale written only by UpdateScale; null until the first update arrives.
        /// </summary>
        private static readonly BindablePropertyKey MapScalePropertyKey =
            BindableProperty.CreateReadOnly(nameof(MapScale),
                typeof(MapScale),
                typeof(SmartMap),
                null,
                BindingMode.OneWayToSource);
        public static readonly BindableProperty MapScaleProperty = MapScalePropertyKey.BindableProperty;
        public MapScale MapScale
        {
            get => (MapScale)GetValue(MapScaleProperty);
            private set => SetValue(MapScalePropertyKey, value);
        }
        
        
        /// <summary>
        /// Own position to draw; null by default and flowing only from the source into the control.
        /// </summary>
        public static readonly BindableProperty MyLocationProperty = BindableProperty.Create(
            nameof(MyLocation),
            typeof(GnssPosition),
            typeof(SmartMap),
            null,
            BindingMode.OneWay
        );
        public GnssPosition MyLocation
        {
            get => (GnssPosition)GetValue(MyLocationProperty);
            set => SetValue(MyLocationProperty, value);
        }
        
        
        /// <summary>
        /// Offline layer choices; null until bound, and read-only from the control's side of the
        /// binding.
        /// </summary>
        public static readonly BindableProperty OfflineLayersProperty = BindableProperty.Create(
            nameof(OfflineLayers),
            typeof(IEnumerable<OfflineLayerOption>),
            typeof(SmartMap),
            null,
            BindingMode.OneWay);
        public IEnumerable<OfflineLayerOption> OfflineLayers
        {
            get => (IEnumerable<OfflineLayerOption>)GetValue(OfflineLayersProperty);
            set => SetValue(OfflineLayersProperty, value);
        }

        /// <summary>
        /// Point, cluster, label, polygon and polyline items are five separate one-way collections
        /// of the same view-model type; each stays null until bound, and replacing one does not
        /// touch the others.
        /// </summary>
        public static readonly BindableProperty PointItemsSourceProperty = BindableProperty.Create(
            nameof(PointItemsSource),
            typeof(IEnumerable<ScreenGeometryViewModel>),
            typeof(SmartMap),
            null,
            BindingMode.OneWay);

        public IEnumerable<ScreenGeometryViewModel> PointItemsSource
        {
            get => (IEnumerable<ScreenGeometryViewModel>)GetValue(PointItemsSourceProperty);
            set => SetValue(PointItemsSourceProperty, value);
        }

        public static readonly BindableProperty ClusterItemsSourceProperty = BindableProperty.Create(
            nameof(ClusterItemsSource),
            typeof(IEnumerable<ScreenGeometryViewModel>),
            typeof(SmartMap),
            null,
            BindingMode.OneWay);

        public IEnumerable<ScreenGeometryViewModel> ClusterItemsSource
        {
            get => (IEnumerable<ScreenGeometryViewModel>)GetValue(ClusterItemsSourceProperty);
            set => SetValue(ClusterItemsSourceProperty, value);
        }
        
        public static readonly BindableProperty LabelItemsSourceProperty = BindableProperty.Create(
            nameof(LabelItemsSource),
            typeof(IEnumerable<ScreenGeometryViewModel>),
            typeof(SmartMap),
            null,
            BindingMode.OneWay);

        public IEnumerable<ScreenGeometryViewModel> LabelItemsSource
        {
            get => (IEnumerable<ScreenGeometryViewModel>)GetValue(LabelItemsSourceProperty);
            set => SetValue(LabelItemsSourceProperty, value);
        }
        
        public static readonly BindableProperty PolygonItemsSourceProperty = BindableProperty.Create(
            nameof(PolygonItemsSource),
            typeof(IEnumerable<ScreenGeometryViewModel>),
            typeof(SmartMap),
            null,
            BindingMode.OneWay);

        public IEnumerable<ScreenGeometryViewModel> PolygonItemsSource
        {
            get => (IEnumerable<ScreenGeometryViewModel>)GetValue(PolygonItemsSourceProperty);
            set => SetValue(PolygonItemsSourceProperty, value);
        }

        public static readonly BindableProperty PolylineItemsSourceProperty = BindableProperty.Create(
            nameof(PolylineItemsSource),
            typeof(IEnumerable<ScreenGeometryViewModel>),
            typeof(SmartMap),
            null,
            BindingMode.OneWay);

        public IEnumerable<ScreenGeometryViewModel> PolylineItemsSource
        {
            get => (IEnumerable<ScreenGeometryViewModel>)GetValue(PolylineItemsSourceProperty);
            set => SetValue(PolylineItemsSourceProperty, value);
        }
        
        /// <summary>
        /// The three reset commands are get-only and built once in the constructor, so bindings
        /// always see the same instances.
        /// </summary>
        public ICommand ResetBearingAndTiltCommand { get; }
        
        public ICommand ResetBearingCommand { get; }
        
        public ICommand ResetTiltCommand { get; }
        
        /// <summary>
        /// Graticule display is off by default.
        /// </summary>
        public static readonly BindableProperty ShowGraticuleProperty = BindableProperty.Create(
            nameof(ShowGraticule),
            typeof(bool),
            typeof(SmartMap),
            false,
            BindingMode.OneWay);
        public bool ShowGraticule
        {
            get => (bool)GetValue(ShowGraticuleProperty);
            set => SetValue(ShowGraticuleProperty, value);
        }

        
        /// <summary>
        /// Unlike the other display flags, showing the own location defaults to true.
        /// </summary>
        public static readonly BindableProperty ShowMyLocationProperty = BindableProperty.Create(
            nameof(ShowMyLocation),
            typeof(bool),
            typeof(SmartMap),
            true,
            BindingMode.OneWay);
        public bool ShowMyLocation
        {
            get => (bool)GetValue(ShowMyLocationProperty);
            set => SetValue(ShowMyLocationProperty, value);
        }
        
        
        /// <summary>
        /// Target display is off by default even when TargetLocation is set.
        /// </summary>
        public static readonly BindableProperty ShowTargetLocationProperty = BindableProperty.Create(
            nameof(ShowTargetLocation),
            typeof(bool),
            typeof(SmartMap),
            false,
            BindingMode.OneWay);
        public bool ShowTargetLocation
        {
            get => (bool)GetValue(ShowTargetLocationProperty);
            set => SetValue(ShowTargetLocationProperty, value);
        }

        /// <summary>
        /// Plain CLR property, not bindable: it cannot be the target of a binding and raises no
        /// change notification when set.
        /// </summary>
        public bool SuppressRepositions { get; set; }

        public static readonly BindableProperty TargetLocationProperty = BindableProperty.Create(
            nameof(TargetLocation),
            typeof(GnssPosition),
            typeof(SmartMap),
            null,
            BindingMode.OneWay);
        public GnssPosition TargetLocation
        {
            get => (GnssPosition)GetValue(TargetLocationProperty);
            set => SetValue(TargetLocationProperty, value);
        }

        /// <summary>
        /// The default AppThemeHelper.ActiveTheme is read once, when this static field is
        /// initialised, so later theme changes reach Theme only through UpdateTheme.
        /// </summary>
        private static readonly BindablePropertyKey ThemePropertyKey = BindableProperty.CreateReadOnly(
            nameof(Theme),
            typeof(AppTheme),
            typeof(SmartMap),
            AppThemeHelper.ActiveTheme,
            BindingMode.OneWayToSource);
        public static readonly BindableProperty ThemeProperty = ThemePropertyKey.BindableProperty;
        public AppTheme Theme
        {
            get => (AppTheme)GetValue(ThemeProperty);
            private set => SetValue(ThemePropertyKey, value);
        }

        
        /// <summary>
        /// Tilt in degrees, clamped into 0 to 67.5 by coercion: 80 becomes 67.5 and -5 becomes 0.
        /// </summary>
        public static readonly BindableProperty TiltProperty = BindableProperty.Create(
            nameof(Tilt),
            typeof(double),
            typeof(SmartMap),
            coerceValue: (_, value) => Math.Max(0, Math.Min(67.5, Convert.ToDouble(value))),
            defaultBindingMode: BindingMode.TwoWay);
        public double Tilt
        {
            get => (double)GetValue(TiltProperty);
            set => SetValue(TiltProperty, value);
        }

        /// <summary>
        /// Unit system for displayed measures; null until bound.
        /// </summary>
        public static readonly BindableProperty UnitSystemProperty = BindableProperty.Create(
            nameof(UnitSystem),
            typeof(UnitSystem),
            typeof(SmartMap),
            null,
            BindingMode.OneWay);
        public UnitSystem UnitSystem
        {
            get => (UnitSystem)GetValue(UnitSystemProperty);
            set => SetValue(UnitSystemProperty, value);
        }

        /// <summary>
        /// Raised from the ISmartMapController methods below; with no subscribers the
        /// null-conditional invoke does nothing.
        /// </summary>
        public event EventHandler<ClusterTappedEventArgs> ClusterTapped;
        public event EventHandler<GeometryTappedEventArgs> GeometryTapped;
        public event EventHandler<MapTouchEventArgs> MapTouched;

        /// <summary>
        /// Two-way, so bounds written on the control reach the bound source and bounds set from the
        /// source flow in.
        /// </summary>
        public static readonly BindableProperty ViewportBoundsProperty = BindableProperty.Create(
            nameof(ViewportBounds),
            typeof(GeographicBoundingBox),
            typeof(SmartMap),
            defaultBindingMode: BindingMode.TwoWay);
        public GeographicBoundingBox ViewportBounds
        {
            get => (GeographicBoundingBox)GetValue(ViewportBoundsProperty);
            set => SetValue(ViewportBoundsProperty, value);
        }
        
        /// <summary>Can be used to programmatically reposition the map (e.g. animate to my location)</summary>
        public async Task MoveToRegion(SmartMapRegion region)
        {
            // Does not move the map itself: it raises RegionRequested with the wrapped region and
            // awaits the task InvokeAsync returns. ConfigureAwait(false) lets the continuation
            // leave the calling context; nothing follows the await, so no UI code depends on where
            // it resumes.
            await RegionRequested.InvokeAsync(this, new SmartMapRegionRequestEventArgs(region)).ConfigureAwait(false);
        }
        public event EventHandler<SmartMapRegionRequestEventArgs> RegionRequested;

        /// <summary>
        /// Raised by SendMapReady only after IsMapReady has been set to true.
        /// </summary>
        public event EventHandler MapReady;
        public event EventHandler<MapScaleChangedEventArgs> MapScaleChanged;

        /// <summary>
        /// Two-way zoom with no coercion, so any double is accepted as set.
        /// </summary>
        public static readonly BindableProperty ZoomLevelProperty = BindableProperty.Create(
            nameof(ZoomLevel),
            typeof(double),
            typeof(SmartMap),
            defaultBindingMode: BindingMode.TwoWay);
        public double ZoomLevel
        {
            get => (double)GetValue(ZoomLevelProperty);
            set => SetValue(ZoomLevelProperty, value);
        }
        
        /// <summary>
        /// UserChangedViewport and ViewportChanged are raised by different methods,
        /// SendUserChangedViewport and SendViewportChanged, so neither event implies the other
        /// here.
        /// </summary>
        public event EventHandler UserChangedViewport;
        public event EventHandler ViewportChanged;

        /// <summary>
        /// Explicit interface implementations are reachable only through an ISmartMapController
        /// reference, which keeps them off the control's public surface.
        /// </summary>
        void ISmartMapController.SendClusterTapped(IEnumerable<ScreenGeometryViewModel> geometries)
        {
            ClusterTapped?.Invoke(this, new ClusterTappedEventArgs(geometries));
        }

        void ISmartMapController.SendGeometryTapped(ScreenGeometryViewModel geometry)
        {
            GeometryTapped?.Invoke(this, new GeometryTappedEventArgs(geometry));
        }

        void ISmartMapController.SendMapTouch(MapTouchEventArgs e)
        {
            MapTouched?.Invoke(this, e);
        }

        /// <summary>
        /// Only the position is forwarded, to the base map's SendMapClicked, which raises the
        /// inherited MapClicked event.
        /// </summary>
        void ISmartMapController.SendMapClicked(MapClickedEventArgs args)
        {
            SendMapClicked(args.Position);
        }

        void ISmartMapController.UpdateScale(MapScale scale)
        {
            // The property is written before the event fires, so a MapScaleChanged handler reading
            // MapScale already sees the new scale.
            SetValueFromRenderer(MapScalePropertyKey, scale);
            MapScaleChanged?.Invoke(this, new MapScaleChangedEventArgs(scale));
        }
        
        void ISmartMapController.UpdateTheme(AppTheme theme)
        {
            // Writes through the private key; this is the only way shown for Theme to change after
            // its default.
            SetValueFromRenderer(ThemePropertyKey, theme);
        }

        void ISmartMapController.SendUserChangedViewport()
        {
            UserChangedViewport?.Invoke(this, EventArgs.Empty);
        }

        void ISmartMapController.SendViewportChanged()
        {
            ViewportChanged?.Invoke(this, EventArgs.Empty);
        }

        void ISmartMapController.UpdateIsLoading(bool loading)
        {
            // Mirrors the loading flag into the read-only property, from which a OneWayToSource
            // binding pushes it out.
            SetValueFromRenderer(IsLoadingPropertyKey, loading);
        }

        void ISmartMapController.SendMapReady()
        {
            // IsMapReady is true before MapReady fires, so handlers can rely on it; a second call
            // writes true again and raises the event again.
            SetValueFromRenderer(IsMapReadyPropertyKey, true);
            MapReady?.Invoke(this, EventArgs.Empty);
        }
    }
}
