// Stand-in for XAML Map Control (namespace MapControl): locations, bounding boxes, the Web
// Mercator projection and the view transform, worked out with the usual spherical formulas.
using System.Windows;
using System.Windows.Media;

namespace MapControl
{
    public class Location : IEquatable<Location>
    {
        public Location(double latitude, double longitude)
        {
            Latitude = Math.Min(Math.Max(latitude, -90d), 90d);
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public bool Equals(Location location) =>
            location != null && Math.Abs(location.Latitude - Latitude) < 1e-9 && Math.Abs(location.Longitude - Longitude) < 1e-9;

        public override bool Equals(object obj) => Equals(obj as Location);
        public override int GetHashCode() => HashCode.Combine(Latitude, Longitude);
        public override string ToString() => FormattableString.Invariant($"{Latitude},{Longitude}");
    }

    public class BoundingBox
    {
        public BoundingBox(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            South = Math.Min(latitude1, latitude2);
            North = Math.Max(latitude1, latitude2);
            West = Math.Min(longitude1, longitude2);
            East = Math.Max(longitude1, longitude2);
        }

        public double South { get; }
        public double West { get; }
        public double North { get; }
        public double East { get; }
        public virtual double Width => East - West;
        public virtual double Height => North - South;
        public virtual Location Center => new Location((South + North) / 2d, (West + East) / 2d);
    }

    /// <summary>A bounding box turned by Rotation degrees around its center.</summary>
    public class LatLonBox : BoundingBox
    {
        public LatLonBox(double latitude1, double longitude1, double latitude2, double longitude2, double rotation)
            : base(latitude1, longitude1, latitude2, longitude2)
        {
            Rotation = rotation;
        }

        public double Rotation { get; }
    }

    public abstract class MapProjection
    {
        public const double Wgs84EquatorialRadius = 6378137d;
        public const double Wgs84MeterPerDegree = Wgs84EquatorialRadius * Math.PI / 180d;

        public string CrsId { get; protected set; }

        /// <summary>Map coordinates in meters of the location, or null where it has none.</summary>
        public abstract Point? LocationToMap(Location location);

        public abstract Location MapToLocation(Point point);

        /// <summary>Scale factors at the location relative to the equator.</summary>
        public abstract Point GetRelativeScale(Location location);

        public virtual Rect? BoundingBoxToMap(BoundingBox boundingBox)
        {
            var southWest = LocationToMap(new Location(boundingBox.South, boundingBox.West));
            var northEast = LocationToMap(new Location(boundingBox.North, boundingBox.East));
            return southWest.HasValue && northEast.HasValue ? new Rect(southWest.Value, northEast.Value) : null;
        }

        public virtual BoundingBox MapToBoundingBox(Rect rect)
        {
            var southWest = MapToLocation(new Point(rect.X, rect.Y));
            var northEast = MapToLocation(new Point(rect.X + rect.Width, rect.Y + rect.Height));
            return new BoundingBox(southWest.Latitude, southWest.Longitude, northEast.Latitude, northEast.Longitude);
        }
    }

    public class WebMercatorProjection : MapProjection
    {
        public const string DefaultCrsId = "EPSG:3857";
        public const double MaxLatitude = 85.0511287798;

        public WebMercatorProjection()
        {
            CrsId = DefaultCrsId;
        }

        public override Point? LocationToMap(Location location) => new Point(
            Wgs84MeterPerDegree * location.Longitude,
            Wgs84MeterPerDegree * LatitudeToY(location.Latitude));

        public override Location MapToLocation(Point point) => new Location(
            YToLatitude(point.Y / Wgs84MeterPerDegree),
            point.X / Wgs84MeterPerDegree);

        public override Point GetRelativeScale(Location location)
        {
            var k = 1d / Math.Cos(location.Latitude * Math.PI / 180d);
            return new Point(k, k);
        }

        public static double LatitudeToY(double latitude)
        {
            if (latitude <= -90d) return double.NegativeInfinity;
            if (latitude >= 90d) return double.PositiveInfinity;
            return Math.Log(Math.Tan((latitude + 90d) * Math.PI / 360d)) * 180d / Math.PI;
        }

        public static double YToLatitude(double y) => 90d - Math.Atan(Math.Exp(-y * Math.PI / 180d)) * 360d / Math.PI;
    }

    /// <summary>Map coordinates (meters) to view coordinates (pixels) and back.</summary>
    public class ViewTransform
    {
        public double Scale { get; private set; } = 1d;
        public double Rotation { get; private set; }
        public Matrix MapToViewMatrix { get; private set; } = Matrix.Identity;
        public Matrix ViewToMapMatrix { get; private set; } = Matrix.Identity;

        public Point MapToView(Point point) => MapToViewMatrix.Transform(point);
        public Point ViewToMap(Point point) => ViewToMapMatrix.Transform(point);

        public void SetTransform(Point mapCenter, Point viewCenter, double scale, double rotation)
        {
            Scale = scale;
            Rotation = rotation;
            var matrix = new Matrix(scale, 0d, 0d, -scale, -scale * mapCenter.X, scale * mapCenter.Y);
            matrix.Rotate(rotation);
            matrix.Translate(viewCenter.X, viewCenter.Y);
            MapToViewMatrix = matrix;
            matrix.Invert();
            ViewToMapMatrix = matrix;
        }
    }

    public class ViewportChangedEventArgs : EventArgs
    {
        public ViewportChangedEventArgs(bool projectionChanged = false, bool transformCenterChanged = false)
        {
            ProjectionChanged = projectionChanged;
            TransformCenterChanged = transformCenterChanged;
        }

        public bool ProjectionChanged { get; }
        public bool TransformCenterChanged { get; }
    }

    public static class DependencyPropertyHelper
    {
        public static DependencyProperty Register<TOwner, TValue>(string name, TValue defaultValue = default,
            Action<TOwner, TValue, TValue> changed = null) where TOwner : DependencyObject =>
            DependencyProperty.Register(name, typeof(TValue), typeof(TOwner), new PropertyMetadata(defaultValue,
                changed == null ? null : (o, e) => changed((TOwner)o, (TValue)e.OldValue, (TValue)e.NewValue)));
    }
}
