// Stand-in for Xamarin.Forms.Maps: a map view without a platform map; it keeps the region it was last
// asked to show and reports clicks that its renderer sends.
namespace Xamarin.Forms.Maps
{
    public readonly struct Position : IEquatable<Position>
    {
        public Position(double latitude, double longitude)
        {
            Latitude = Math.Min(Math.Max(latitude, -90.0), 90.0);
            Longitude = Math.Min(Math.Max(longitude, -180.0), 180.0);
        }

        public double Latitude { get; }

        public double Longitude { get; }

        public bool Equals(Position other) => Latitude == other.Latitude && Longitude == other.Longitude;

        public override bool Equals(object obj) => obj is Position other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Latitude, Longitude);

        public static bool operator ==(Position left, Position right) => left.Equals(right);

        public static bool operator !=(Position left, Position right) => !left.Equals(right);
    }

    public sealed class MapSpan
    {
        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = Math.Min(Math.Max(latitudeDegrees, 8.993216059187306E-06), 90.0);
            LongitudeDegrees = Math.Min(Math.Max(longitudeDegrees, 8.993216059187306E-06), 180.0);
        }

        public Position Center { get; }

        public double LatitudeDegrees { get; }

        public double LongitudeDegrees { get; }
    }

    public sealed class MapClickedEventArgs : EventArgs
    {
        public MapClickedEventArgs(Position position) => Position = position;

        public Position Position { get; }
    }

    /// <summary>
    /// Xamarin.Forms.Maps' Map also has Pins, MapType and more, which this stub lacks.
    /// </summary>
    public class Map : View
    {
        public Map(MapSpan region)
        {
            LastMoveToRegion = region ?? throw new ArgumentNullException(nameof(region));
            VisibleRegion = region;
        }

        public Map()
            : this(new MapSpan(new Position(41.890202, 12.492049), 0.1, 0.1))
        {
        }

        public event EventHandler<MapClickedEventArgs> MapClicked;

        public MapSpan LastMoveToRegion { get; private set; }

        public MapSpan VisibleRegion { get; private set; }

        public void MoveToRegion(MapSpan mapSpan)
        {
            LastMoveToRegion = mapSpan ?? throw new ArgumentNullException(nameof(mapSpan));
            // VisibleRegion takes the requested span at once. In Xamarin.Forms.Maps, the platform
            // renderer reports the visible region after the map has moved.
            VisibleRegion = mapSpan;
            OnPropertyChanged(nameof(VisibleRegion));
        }

        /// <summary>What the renderer calls when the map is clicked at a position.</summary>
        public void SendMapClicked(Position position) => MapClicked?.Invoke(this, new MapClickedEventArgs(position));
    }
}
