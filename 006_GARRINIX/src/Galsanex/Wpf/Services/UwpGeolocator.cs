/*
 * Adapts the Windows Runtime Geolocator to GeoLocatorBase. TryCreate gates creation on the OS
 * version, and StartListeningAsync hooks the geolocator and seeds a first position.
 * Position-change events are converted to GnssPosition and passed to SetCurrentPosition, while the
 * raw Geoposition and a dictionary built from its JSON form are kept alongside. IsListening is
 * recomputed when listening starts and on every status-change event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.Logging;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Newtonsoft.Json;
using Windows.Devices.Geolocation;

namespace Galsanex.Wpf.Services
{
    public partial class UwpGeolocator : GeoLocatorBase, IMetaDataGeoLocator
    {
        private Geolocator _geolocator;
        private bool _stopped;

        /// <summary>
        /// Rejects any major version below 6, and any 6.x version whose minor is below 2 and whose
        /// build is below 7700. For example, 6.1.7601 gives false, while 6.2.9200 and 10.0 give
        /// true.
        /// </summary>
        public static bool TryCreate(ILogger logger, out UwpGeolocator locator)
        {
            // should check if supported
            if (Environment.OSVersion.Version.Major < 6
                || (Environment.OSVersion.Version.Major <= 6 && Environment.OSVersion.Version.Minor < 2
                                                              && Environment.OSVersion.Version.Build < 7700))
            {
                locator = null;
                return false;
            }

            locator = new UwpGeolocator(logger);
            return true;
        }

        private UwpGeolocator(ILogger logger)
        {
            Logger = logger;
        }

        public Geoposition LastGeoposition { get; private set; }

        public ILogger Logger { get; }

        /// <inheritdoc />
        public override async Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null)
        {
            // With no geolocator or no active listening, this starts listening first. It passes
            // the caller's timeout, or 2 seconds, as the minimum time and 0.5 as the minimum
            // distance.
            if (!IsListening || _geolocator is null)
            {
                await StartListeningAsync(timeout ?? TimeSpan.FromSeconds(2), 0.5);
            }

            // Accepts a cached fix up to two minutes old. The query timeout defaults to one
            // second, which is separate from the two-second default passed to StartListeningAsync
            // above.
            Geoposition position = await _geolocator.GetGeopositionAsync(maximumAge: TimeSpan.FromMinutes(2), timeout: timeout ?? TimeSpan.FromSeconds(1));
            GnssPosition p = ConvertToGnssPosition(position);
            SetCurrentPosition(p);
            return p;
        }

        private void UpdateIsListening()
        {
            try
            {
                // Listening needs a geolocator, a status that is neither Disabled nor
                // NotAvailable, and a cleared stop flag. Reading LocationStatus can throw, and the
                // catch turns that into not listening.
                IsListening = _geolocator != null && _geolocator.LocationStatus != PositionStatus.Disabled && !_stopped && !(_geolocator.LocationStatus == PositionStatus.NotAvailable);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                IsListening = false;
            }
        }

        public override async Task<GnssPosition> GetLastKnownLocationAsync()
        {
            // we recently got a position, return
            if (LastReceivedPosition != null && LastReceivedPosition.GetElapsedTime() < TimeSpan.FromSeconds(2))
            {
                return LastReceivedPosition;
            }

            // A position from the last two seconds has already been returned above. Next, when
            // Windows recommends its default position and one is set, the result is built from its
            // latitude, longitude and altitude only.
            if (Geolocator.IsDefaultGeopositionRecommended)
            {
                if (Geolocator.DefaultGeoposition != null)
                {
                    BasicGeoposition pos = Geolocator.DefaultGeoposition.Value;
                    return new GnssPosition(pos.Latitude, pos.Longitude, pos.Altitude);
                }
            }

            try
            {
                // Allows a fix up to ten minutes old, wider than the two minutes in
                // GetPositionAsync, with a fixed one-second timeout.
                Geoposition position = await _geolocator.GetGeopositionAsync(maximumAge: TimeSpan.FromMinutes(10), timeout: TimeSpan.FromSeconds(1));
                SetCurrentPosition(ConvertToGnssPosition(position));
            }
            catch (UnauthorizedAccessException)
            {
                // this is thrown when the app doesn't have access to geolocation
                Logger.Warn("UWP geolocator has not been given access");
                // Missing location permission reaches the caller after the warning, while any
                // other failure is logged and swallowed.
                throw;
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message, e);
            }

            // Reached after success or after a swallowed failure alike, so the result may be an
            // older position or null.
            return LastReceivedPosition;
        }

        /// <inheritdoc />
        public override async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken? cancellationToken = null)
        {
            // The stop flag is cleared first because UpdateIsListening at the end reads it. The
            // position is then reset to null and reseeded from GetLastKnownLocationAsync, and true
            // is returned whether or not a position was found.
            _stopped = false;
            HookGeoLocator();
            SetCurrentPosition((GnssPosition)null);
            SetCurrentPosition(await GetLastKnownLocationAsync());
            UpdateIsListening();
            return true;
        }

        public override string ProviderName => "Windows Location Services";

        /// <summary>
        /// Filled by each non-null position-change event. It keeps its previous value when the JSON
        /// round trip fails.
        /// </summary>
        public Dictionary<string, object> LastPositionMetaData { get; private set; }

        private GnssPosition ConvertToGnssPosition(Geoposition position)
        {
            // Speed is null when the platform gives none. ReceiveTime is local time while the fix
            // time is UTC, and the provider name is the source's enum name after a prefix, such as
            // UWP_Satellite.
            GnssPosition p = new GnssPosition(position.Coordinate.Timestamp.UtcDateTime, position.Coordinate.Point.Position.Latitude, position.Coordinate.Point.Position.Longitude, position.Coordinate.Point.Position.Altitude)
            {
                TrueHeading = position.Coordinate.Heading, Speed = position.Coordinate.Speed.HasValue ? new GARRINIX.Units.Speed(position.Coordinate.Speed.Value) : null, ReceiveTime = DateTime.Now, PositionSourceType = ToPositionSourceType(position.Coordinate.PositionSource), PositionProviderName = $"UWP_{position.Coordinate.PositionSource}"
            };

            // see if we have a fix quality source
            switch (position.Coordinate.PositionSource)
            {
                // Only a satellite source gets GPS quality. Every other listed source is marked
                // Simulation, and each listed case sets FixType to Unknown.
                case PositionSource.Cellular:
                    p.FixType = FixType.Unknown;
                    p.FixQuality = FixQuality.Simulation;
                    break;
                case PositionSource.Satellite:
                    p.FixType = FixType.Unknown;
                    p.FixQuality = FixQuality.GPS;
                    break;
                case PositionSource.WiFi:
                    p.FixType = FixType.Unknown;
                    p.FixQuality = FixQuality.Simulation;
                    break;
                case PositionSource.IPAddress:
                    p.FixType = FixType.Unknown;
                    p.FixQuality = FixQuality.Simulation;
                    break;
                case PositionSource.Unknown:
                    p.FixType = FixType.Unknown;
                    p.FixQuality = FixQuality.Simulation;
                    break;
                case PositionSource.Default:
                    p.FixType = FixType.Unknown;
                    p.FixQuality = FixQuality.Simulation;
                    break;
                case PositionSource.Obfuscated:
                    p.FixType = FixType.Unknown;
                    p.FixQuality = FixQuality.Simulation;
                    break;
            }

            // Accuracy is attached only for a positive estimate, so zero leaves it unset.
            if (position.Coordinate.Accuracy > 0)
            {
                p.Accuracy = new GeopositionAccuracy(position);
            }

            return p;
        }

        private void OnGeolocatorPositionChanged(Geolocator sender, PositionChangedEventArgs args)
        {
            if (args.Position != null)
            {
                try
                {
                    // Round-trips the Geoposition through JSON to flatten it into a dictionary. A
                    // serialization failure is logged, and the position is still applied below.
                    string json = JsonConvert.SerializeObject(args.Position);
                    LastPositionMetaData = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                }

                SetCurrentPosition(ConvertToGnssPosition(args.Position));
                LastGeoposition = args.Position;
            }
        }

        private void OnGeolocatorStatusChanged(Geolocator sender, StatusChangedEventArgs args)
        {
            Logger.Debug($"Geolocator status changed to: {args.Status}");
            // Each status change recomputes IsListening, so a disabled or unavailable location
            // service turns it off without a call from the app.
            UpdateIsListening();
        }

        private PositionSourceType ToPositionSourceType(PositionSource coordinatePositionSource)
        {
            // Cellular, WiFi and IP address map to the network provider, satellite maps to an
            // external GNSS receiver, and the default position maps to user-defined. Everything
            // else is Unknown.
            switch (coordinatePositionSource)
            {
                case PositionSource.Cellular:
                    return PositionSourceType.NetworkLocationProvider;
                case PositionSource.Satellite:
                    return PositionSourceType.ExternalGnssReceiver;
                case PositionSource.WiFi:
                    return PositionSourceType.NetworkLocationProvider;
                case PositionSource.IPAddress:
                    return PositionSourceType.NetworkLocationProvider;
                case PositionSource.Unknown:
                    return PositionSourceType.Unknown;
                case PositionSource.Default:
                    return PositionSourceType.UserDefined;
                case PositionSource.Obfuscated:
                    return PositionSourceType.Unknown;
                default:
                    return PositionSourceType.Unknown;
            }
        }
    }

    /// <summary>
    /// Takes the dilution-of-precision values from SatelliteData, which are null when the platform
    /// gives no satellite data. The platform's horizontal and altitude accuracy become the
    /// estimated errors.
    /// </summary>
    internal class GeopositionAccuracy : GnssPositionAccuracy
    {
        public GeopositionAccuracy(Geoposition position)
            : base(position.Coordinate.SatelliteData?.HorizontalDilutionOfPrecision,
                position.Coordinate.SatelliteData?.VerticalDilutionOfPrecision,
                position.Coordinate.SatelliteData?.PositionDilutionOfPrecision)
        {
            Position = position;
            EstimatedHorizontalError = position.Coordinate.Accuracy;
            EstimatedVerticalError = position.Coordinate.AltitudeAccuracy;
        }

        public Geoposition Position { get; }
    }
}
