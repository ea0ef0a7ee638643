// Stand-in for XAML Map Control (namespace MapControl): the map, its panels, shapes and tile
// layers with the members the desktop program uses. The map keeps its viewport (center, zoom
// level, heading) and transform; no tile is downloaded and nothing is drawn by the stand-in.
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MapControl
{
    public class MapPanel : Panel
    {
        public static readonly DependencyProperty LocationProperty = DependencyProperty.RegisterAttached(
            "Location", typeof(Location), typeof(MapPanel), new PropertyMetadata(null, OnPlacementChanged));

        public static readonly DependencyProperty BoundingBoxProperty = DependencyProperty.RegisterAttached(
            "BoundingBox", typeof(BoundingBox), typeof(MapPanel), new PropertyMetadata(null, OnPlacementChanged));

        private static readonly DependencyProperty ViewPositionProperty = DependencyProperty.RegisterAttached(
            "ViewPosition", typeof(Point?), typeof(MapPanel));

        public static Location GetLocation(FrameworkElement element) => (Location)element.GetValue(LocationProperty);
        public static void SetLocation(FrameworkElement element, Location value) => element.SetValue(LocationProperty, value);
        public static BoundingBox GetBoundingBox(FrameworkElement element) => (BoundingBox)element.GetValue(BoundingBoxProperty);
        public static void SetBoundingBox(FrameworkElement element, BoundingBox value) => element.SetValue(BoundingBoxProperty, value);

        /// <summary>The view position the element was last arranged at, null when it has none.</summary>
        public static Point? GetViewPosition(FrameworkElement element) => (Point?)element.GetValue(ViewPositionProperty);

        /// <summary>Lays the element out again, so it is placed for the current viewport.</summary>
        public static void InvalidateViewport(UIElement element)
        {
            (VisualTreeHelper.GetParent(element) as UIElement)?.InvalidateArrange();
        }

        private static void OnPlacementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            (VisualTreeHelper.GetParent(d) as UIElement)?.InvalidateArrange();

        private MapBase _parentMap;

        public MapPanel()
        {
            Loaded += (_, _) =>
            {
                if (this is not MapBase)
                {
                    SetParentMap(FindParentMap());
                }
            };
        }

        public MapBase ParentMap => this as MapBase ?? _parentMap;

        protected virtual void SetParentMap(MapBase map)
        {
            if (_parentMap != null && !ReferenceEquals(_parentMap, this))
            {
                _parentMap.ViewportChanged -= OnParentViewportChanged;
            }

            _parentMap = map;

            if (_parentMap != null && !ReferenceEquals(_parentMap, this))
            {
                _parentMap.ViewportChanged += OnParentViewportChanged;
                OnViewportChanged(new ViewportChangedEventArgs());
            }
        }

        private MapBase FindParentMap()
        {
            var parent = VisualTreeHelper.GetParent(this);
            while (parent != null && parent is not MapBase)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as MapBase;
        }

        private void OnParentViewportChanged(object sender, ViewportChangedEventArgs e) => OnViewportChanged(e);

        protected virtual void OnViewportChanged(ViewportChangedEventArgs e)
        {
            InvalidateArrange();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement element in InternalChildren)
            {
                element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }
            return new Size();
        }

        /// <summary>
        /// Every child with a location is centered on its view point whatever its
        /// HorizontalAlignment and VerticalAlignment, and a BoundingBox only triggers a new
        /// arrange; XAML Map Control aligns the child to its point by those properties, so a
        /// Pushpin's bottom edge sits on it, and arranges a child that has a bounding box over that
        /// box.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            var map = ParentMap;
            foreach (UIElement child in InternalChildren)
            {
                var element = child as FrameworkElement;
                var location = element != null ? GetLocation(element) : null;
                Point? position = location != null && map != null ? map.LocationToView(location) : null;
                element?.SetValue(ViewPositionProperty, position);
                var origin = position ?? new Point();
                child.Arrange(position.HasValue
                    ? new Rect(origin.X - child.DesiredSize.Width / 2d, origin.Y - child.DesiredSize.Height / 2d, child.DesiredSize.Width, child.DesiredSize.Height)
                    : new Rect(finalSize));
            }
            return finalSize;
        }
    }

    public class MapBase : MapPanel
    {
        public const double DefaultTileSize = 256d;

        public static TimeSpan ImageFadeDuration { get; set; } = TimeSpan.FromSeconds(0.1);

        /// <summary>
        /// Center accepts any location and keeps it as given; XAML Map Control coerces it, bringing
        /// the longitude into range and limiting the latitude to the projection's maximum.
        /// </summary>
        public static readonly DependencyProperty CenterProperty = DependencyProperty.Register(
            nameof(Center), typeof(Location), typeof(MapBase), new PropertyMetadata(new Location(0d, 0d), OnViewportPropertyChanged));
        /// <summary>
        /// Setting a target copies it straight to Center, as the zoom level and heading targets
        /// below do to theirs, so the view jumps at once; XAML Map Control animates the map toward
        /// the target instead.
        /// </summary>
        public static readonly DependencyProperty TargetCenterProperty = DependencyProperty.Register(
            nameof(TargetCenter), typeof(Location), typeof(MapBase), new PropertyMetadata(new Location(0d, 0d), (d, e) => ((MapBase)d).Center = (Location)e.NewValue));
        public static readonly DependencyProperty ZoomLevelProperty = DependencyProperty.Register(
            nameof(ZoomLevel), typeof(double), typeof(MapBase), new PropertyMetadata(1d, OnViewportPropertyChanged, CoerceZoomLevel));
        public static readonly DependencyProperty TargetZoomLevelProperty = DependencyProperty.Register(
            nameof(TargetZoomLevel), typeof(double), typeof(MapBase), new PropertyMetadata(1d, (d, e) => ((MapBase)d).ZoomLevel = (double)e.NewValue, CoerceZoomLevel));
        public static readonly DependencyProperty HeadingProperty = DependencyProperty.Register(
            nameof(Heading), typeof(double), typeof(MapBase), new PropertyMetadata(0d, OnViewportPropertyChanged));
        public static readonly DependencyProperty TargetHeadingProperty = DependencyProperty.Register(
            nameof(TargetHeading), typeof(double), typeof(MapBase), new PropertyMetadata(0d, (d, e) => ((MapBase)d).Heading = (double)e.NewValue));
        public static readonly DependencyProperty MinZoomLevelProperty = DependencyProperty.Register(
            nameof(MinZoomLevel), typeof(double), typeof(MapBase), new PropertyMetadata(1d));
        public static readonly DependencyProperty MaxZoomLevelProperty = DependencyProperty.Register(
            nameof(MaxZoomLevel), typeof(double), typeof(MapBase), new PropertyMetadata(20d));
        public static readonly DependencyProperty MapLayerProperty = DependencyProperty.Register(
            nameof(MapLayer), typeof(UIElement), typeof(MapBase), new PropertyMetadata(null, OnMapLayerChanged));
        public static readonly DependencyProperty MapProjectionProperty = DependencyProperty.Register(
            nameof(MapProjection), typeof(MapProjection), typeof(MapBase), new PropertyMetadata(null, OnViewportPropertyChanged));
        public static readonly DependencyProperty ForegroundProperty = Control.ForegroundProperty.AddOwner(typeof(MapBase));

        public MapBase()
        {
            MapProjection = new WebMercatorProjection();
            SizeChanged += (_, _) => UpdateTransform();
        }

        public event EventHandler<ViewportChangedEventArgs> ViewportChanged;

        public Location Center { get => (Location)GetValue(CenterProperty); set => SetValue(CenterProperty, value); }
        public Location TargetCenter { get => (Location)GetValue(TargetCenterProperty); set => SetValue(TargetCenterProperty, value); }
        public double ZoomLevel { get => (double)GetValue(ZoomLevelProperty); set => SetValue(ZoomLevelProperty, value); }
        public double TargetZoomLevel { get => (double)GetValue(TargetZoomLevelProperty); set => SetValue(TargetZoomLevelProperty, value); }
        public double Heading { get => (double)GetValue(HeadingProperty); set => SetValue(HeadingProperty, value); }
        public double TargetHeading { get => (double)GetValue(TargetHeadingProperty); set => SetValue(TargetHeadingProperty, value); }
        public double MinZoomLevel { get => (double)GetValue(MinZoomLevelProperty); set => SetValue(MinZoomLevelProperty, value); }
        public double MaxZoomLevel { get => (double)GetValue(MaxZoomLevelProperty); set => SetValue(MaxZoomLevelProperty, value); }
        public UIElement MapLayer { get => (UIElement)GetValue(MapLayerProperty); set => SetValue(MapLayerProperty, value); }
        public MapProjection MapProjection { get => (MapProjection)GetValue(MapProjectionProperty); set => SetValue(MapProjectionProperty, value); }
        public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

        public ViewTransform ViewTransform { get; } = new ViewTransform();

        /// <summary>Pixels per map meter at the current zoom level.</summary>
        public double ViewScale => Math.Pow(2d, ZoomLevel) * DefaultTileSize / (360d * MapProjection.Wgs84MeterPerDegree);

        public Point? LocationToView(Location location)
        {
            var point = MapProjection.LocationToMap(location);
            return point.HasValue ? ViewTransform.MapToView(point.Value) : null;
        }

        public Location ViewToLocation(Point point) => MapProjection.MapToLocation(ViewTransform.ViewToMap(point));

        public BoundingBox ViewRectToBoundingBox(Rect rect)
        {
            var p1 = ViewTransform.ViewToMap(rect.TopLeft);
            var p2 = ViewTransform.ViewToMap(rect.BottomRight);
            return MapProjection.MapToBoundingBox(new Rect(p1, p2));
        }

        /// <summary>Pixels per meter east and north at the location.</summary>
        public Point GetScale(Location location)
        {
            var relative = MapProjection.GetRelativeScale(location);
            return new Point(ViewScale * relative.X, ViewScale * relative.Y);
        }

        /// <summary>Centers the map on the box and zooms so the whole box is in view.</summary>
        public void ZoomToBounds(BoundingBox boundingBox)
        {
            var rect = MapProjection.BoundingBoxToMap(boundingBox);
            if (!rect.HasValue || ActualWidth <= 0d || ActualHeight <= 0d)
            {
                return;
            }
            var scale = Math.Min(ActualWidth / rect.Value.Width, ActualHeight / rect.Value.Height);
            TargetCenter = MapProjection.MapToLocation(new Point(rect.Value.X + rect.Value.Width / 2d, rect.Value.Y + rect.Value.Height / 2d));
            TargetZoomLevel = Math.Log(scale * 360d * MapProjection.Wgs84MeterPerDegree / DefaultTileSize, 2d);
            TargetHeading = 0d;
        }

        protected override void OnViewportChanged(ViewportChangedEventArgs e)
        {
            base.OnViewportChanged(e);
            ViewportChanged?.Invoke(this, e);
        }

        private void UpdateTransform()
        {
            var center = MapProjection.LocationToMap(Center ?? new Location(0d, 0d)) ?? new Point();
            ViewTransform.SetTransform(center, new Point(ActualWidth / 2d, ActualHeight / 2d), ViewScale, Heading);
            OnViewportChanged(new ViewportChangedEventArgs());
        }

        private static void OnViewportPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((MapBase)d).UpdateTransform();

        private static object CoerceZoomLevel(DependencyObject d, object value)
        {
            var map = (MapBase)d;
            return Math.Min(Math.Max((double)value, map.MinZoomLevel), map.MaxZoomLevel);
        }

        private static void OnMapLayerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var map = (MapBase)d;
            if (e.OldValue is UIElement oldLayer)
            {
                map.Children.Remove(oldLayer);
            }
            if (e.NewValue is UIElement newLayer)
            {
                map.Children.Insert(0, newLayer);
            }
        }
    }

    /// <summary>The interactive map: mouse wheel zooms, manipulation pans.</summary>
    public class Map : MapBase
    {
        public Map()
        {
            IsManipulationEnabled = true;
            ManipulationMode = System.Windows.Input.ManipulationModes.Translate | System.Windows.Input.ManipulationModes.Scale;
        }

        public System.Windows.Input.ManipulationModes ManipulationMode
        {
            get => System.Windows.Input.Manipulation.GetManipulationMode(this);
            set => System.Windows.Input.Manipulation.SetManipulationMode(this, value);
        }

        protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // Center is left unchanged, so the zoom happens about the view center; XAML Map
            // Control zooms about the mouse position.
            TargetZoomLevel = ZoomLevel + e.Delta / 120d;
        }

        protected override void OnManipulationDelta(System.Windows.Input.ManipulationDeltaEventArgs e)
        {
            base.OnManipulationDelta(e);
            // Only the translation is used, so a pinch does not zoom the map even though
            // ManipulationMode takes in Scale; XAML Map Control applies the manipulation's scale
            // as well.
            var center = new Point(ActualWidth / 2d - e.DeltaManipulation.Translation.X, ActualHeight / 2d - e.DeltaManipulation.Translation.Y);
            Center = ViewToLocation(center);
        }
    }

    /// <summary>A marker placed at a location on its parent map: a content control shown above its point.</summary>
    /// <summary>The map's scale bar; here only the owner of the scale properties.</summary>
    public class MapScale : MapPanel
    {
    }

    public class Pushpin : ContentControl
    {
        public static readonly DependencyProperty LocationProperty = MapPanel.LocationProperty.AddOwner(typeof(Pushpin));

        public Pushpin()
        {
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Bottom;
        }

        public Location Location { get => (Location)GetValue(LocationProperty); set => SetValue(LocationProperty, value); }
    }

    /// <summary>A shape drawn through a list of locations on its parent map.</summary>
    public class MapPath : Shape
    {
        public static readonly DependencyProperty DataProperty = Path.DataProperty.AddOwner(typeof(MapPath));
        public static readonly DependencyProperty LocationsProperty = DependencyProperty.Register(
            nameof(Locations), typeof(IEnumerable<Location>), typeof(MapPath), new PropertyMetadata(null, (d, _) => ((MapPath)d).UpdateData()));

        private MapBase _parentMap;

        public MapPath()
        {
            Loaded += (_, _) =>
            {
                var parent = VisualTreeHelper.GetParent(this);
                while (parent != null && parent is not MapBase)
                {
                    parent = VisualTreeHelper.GetParent(parent);
                }
                SetParentMap(parent as MapBase);
            };
        }

        public Geometry Data { get => (Geometry)GetValue(DataProperty); set => SetValue(DataProperty, value); }
        public IEnumerable<Location> Locations { get => (IEnumerable<Location>)GetValue(LocationsProperty); set => SetValue(LocationsProperty, value); }
        public MapBase ParentMap => _parentMap;

        protected override Geometry DefiningGeometry => Data ?? Geometry.Empty;

        protected virtual void SetParentMap(MapBase map)
        {
            if (_parentMap != null)
            {
                _parentMap.ViewportChanged -= OnViewportChanged;
            }
            _parentMap = map;
            if (_parentMap != null)
            {
                _parentMap.ViewportChanged += OnViewportChanged;
            }
            UpdateData();
        }

        private void OnViewportChanged(object sender, ViewportChangedEventArgs e) => UpdateData();

        protected virtual void UpdateData()
        {
        }

        /// <summary>Draws the locations as one figure in view coordinates.</summary>
        protected void UpdateData(IEnumerable<Location> locations, bool closed)
        {
            var geometry = new StreamGeometry();
            if (ParentMap != null && locations != null)
            {
                using var context = geometry.Open();
                var points = locations.Select(ParentMap.LocationToView).Where(p => p.HasValue).Select(p => p.Value).ToList();
                if (points.Count > 0)
                {
                    context.BeginFigure(points[0], closed, closed);
                    context.PolyLineTo(points.Skip(1).ToList(), true, true);
                }
            }
            Data = geometry;
        }
    }

    public class MapPolyline : MapPath
    {
        protected override void UpdateData() => UpdateData(Locations, false);
    }

    public class MapPolygon : MapPath
    {
        protected override void UpdateData() => UpdateData(Locations, true);
    }
}
