using System.Threading.Tasks;
using Windows.Devices.Geolocation;

namespace Galsanex.Wpf.Services
{
    /// <summary>
    /// Attaching to and detaching from the Windows location service.
    /// </summary>
    public partial class UwpGeolocator
    {
        /// <inheritdoc />
        public override Task<bool> StopListeningAsync()
        {
            _stopped = true;
            if (_geolocator != null)
            {
                _geolocator.PositionChanged -= OnGeolocatorPositionChanged;
                _geolocator.StatusChanged -= OnGeolocatorStatusChanged;
            }

            UpdateIsListening();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Creates the Windows geolocator on first use and subscribes to its position and status
        /// events once.
        /// </summary>
        private void HookGeoLocator()
        {
            _geolocator ??= new Geolocator();
            _geolocator.PositionChanged -= OnGeolocatorPositionChanged;
            _geolocator.StatusChanged -= OnGeolocatorStatusChanged;
            _geolocator.PositionChanged += OnGeolocatorPositionChanged;
            _geolocator.StatusChanged += OnGeolocatorStatusChanged;
        }
    }
}
