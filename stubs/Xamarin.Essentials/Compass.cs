// The host's stand-in for Xamarin.Essentials' device implementation: this machine has no compass,
// so starting it fails as on a device without one.
namespace Xamarin.Essentials
{
    public static class Compass
    {
        public static bool IsMonitoring { get; private set; }

        public static event EventHandler<CompassChangedEventArgs> ReadingChanged;

        public static void Start(SensorSpeed sensorSpeed, bool applyLowPassFilter) =>
            throw new FeatureNotSupportedException("This machine has no compass.");

        public static void Stop() => IsMonitoring = false;
    }

    public class CompassChangedEventArgs : EventArgs
    {
        public CompassChangedEventArgs(CompassData reading) => Reading = reading;

        public CompassData Reading { get; }
    }

    public readonly struct CompassData
    {
        public CompassData(double headingMagneticNorth) => HeadingMagneticNorth = headingMagneticNorth;

        public double HeadingMagneticNorth { get; }
    }

    public enum SensorSpeed
    {
        Default = 0,
        UI = 1,
        Game = 2,
        Fastest = 3
    }
}
