// The host's stand-in for Xamarin.Essentials' device implementation: the display is the screen that
// Xamarin.Forms' Device.Info describes.
using System.ComponentModel;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Xamarin.Essentials' DeviceDisplay also has KeepScreenOn, which this stub lacks.
    /// </summary>
    public static class DeviceDisplay
    {
        private static EventHandler<DisplayInfoChangedEventArgs> _mainDisplayInfoChanged;

        /// <summary>In pixels, with the density (pixels per device independent unit).</summary>
        public static DisplayInfo MainDisplayInfo
        {
            get
            {
                var size = Device.Info.PixelScreenSize;
                return new DisplayInfo(size.Width, size.Height, Device.Info.ScalingFactor,
                    size.Width > size.Height ? DisplayOrientation.Landscape : DisplayOrientation.Portrait);
            }
        }

        /// <summary>Raised when Device.Info reports a change of the screen.</summary>
        public static event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged
        {
            add
            {
                if (_mainDisplayInfoChanged == null)
                    Device.Info.PropertyChanged += OnDeviceInfoChanged;
                _mainDisplayInfoChanged += value;
            }
            remove
            {
                _mainDisplayInfoChanged -= value;
                if (_mainDisplayInfoChanged == null)
                    Device.Info.PropertyChanged -= OnDeviceInfoChanged;
            }
        }

        private static void OnDeviceInfoChanged(object sender, PropertyChangedEventArgs e) =>
            _mainDisplayInfoChanged?.Invoke(null, new DisplayInfoChangedEventArgs(MainDisplayInfo));
    }

    /// <summary>
    /// Unlike Xamarin.Essentials' DisplayInfo, this one has no Rotation.
    /// </summary>
    public readonly struct DisplayInfo : IEquatable<DisplayInfo>
    {
        public DisplayInfo(double width, double height, double density, DisplayOrientation orientation)
        {
            Width = width;
            Height = height;
            Density = density;
            Orientation = orientation;
        }

        public double Width { get; }

        public double Height { get; }

        public double Density { get; }

        public DisplayOrientation Orientation { get; }

        public bool Equals(DisplayInfo other) =>
            Width.Equals(other.Width) && Height.Equals(other.Height) && Density.Equals(other.Density) && Orientation == other.Orientation;

        public override bool Equals(object obj) => obj is DisplayInfo other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Width, Height, Density, Orientation);

        public override string ToString() => $"Height: {Height}, Width: {Width}, Density: {Density}, Orientation: {Orientation}";
    }

    public class DisplayInfoChangedEventArgs : EventArgs
    {
        public DisplayInfoChangedEventArgs(DisplayInfo displayInfo) => DisplayInfo = displayInfo;

        public DisplayInfo DisplayInfo { get; }
    }

    public enum DisplayOrientation
    {
        Unknown = 0,
        Portrait = 1,
        Landscape = 2
    }
}
