// The host's stand-in for Xamarin.Essentials' device implementation: this machine has no location
// provider and no geocoder, as a device without them.
namespace Xamarin.Essentials
{
    public static class Geolocation
    {
        /// <summary>No fix was ever taken here.</summary>
        public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult<Location>(null);

        /// <summary>
        /// This always faults with FeatureNotSupportedException and ignores request and
        /// cancelToken, where Xamarin.Essentials queries the platform's location provider.
        /// </summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) =>
            Task.FromException<Location>(new FeatureNotSupportedException("This machine has no location provider."));
    }

    public static class Geocoding
    {
        /// <summary>
        /// This always faults, where Xamarin.Essentials asks the platform's geocoder.
        /// </summary>
        public static Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude) =>
            Task.FromException<IEnumerable<Placemark>>(new FeatureNotSupportedException("This machine has no geocoder."));
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            DesiredAccuracy = accuracy;
            Timeout = timeout;
        }

        public TimeSpan Timeout { get; set; }

        public GeolocationAccuracy DesiredAccuracy { get; set; }
    }

    public enum GeolocationAccuracy
    {
        Default = 0,
        Lowest = 1,
        Low = 2,
        Medium = 3,
        High = 4,
        Best = 5
    }

    public class Location
    {
        public DateTimeOffset Timestamp { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double? Altitude { get; set; }

        public double? Accuracy { get; set; }

        public double? VerticalAccuracy { get; set; }

        public double? Speed { get; set; }

        public double? Course { get; set; }

        public bool IsFromMockProvider { get; set; }
    }

    public class Placemark
    {
        public string FeatureName { get; set; }

        public string Locality { get; set; }

        public string SubLocality { get; set; }

        public string SubThoroughfare { get; set; }
    }
}
