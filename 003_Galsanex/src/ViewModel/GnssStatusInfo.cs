/*
 * Builds the labeled GNSS status rows for the current geolocation provider: position, accuracy,
 * correction source, NTRIP stream, battery, fix quality, satellites, update rate and port details.
 * InvalidateStatusText is the single entry point. It runs its work inside PerformStatusItemUpdate
 * as fire-and-forget and adds nothing while the manager is not listening. It then adds the
 * position rows, plus NMEA, metadata and receiver rows chosen by type tests on the current
 * provider. Changes to the unit system or the coordinate system settings call it again.
 * GetNtripStatusText and GetRtkFixStatus build the status part of the network RTK row.
 */
using System;
using System.Globalization;

using DorneBex.Core.Units;
using DorneBex.Gis;
using GARRINIX.Devices;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;
using GARRINIX.Positioning;
using DorneBex.Gis.Rtk;
using DorneBex.Gis.Units;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel
{
    using Environment = System.Environment;

    public class GnssStatusInfo : StatusItemsViewModel
    {
        protected IGeolocationManager GeoLocationManager { get; }

        private readonly IAppSettings _appSettings;
        private readonly IGeometryMeasurements _geometryMeasurements;
        private readonly IRtkServiceApiClient _rtkClient;
        /// <summary>
        /// Holds the unit system from the most recent unit-system change callback. Accuracy text is
        /// formatted with it.
        /// </summary>
        private UnitSystem _displayUnits;

        public GnssStatusInfo(IApplication app, IAppSettings settings, IGeolocationManager locationManager, IGeometryMeasurements geometryMeasurements, ILogger logger, IRtkServiceApiClient rtkClient)
            : base(app, logger)
        {
            _appSettings = settings;
            _geometryMeasurements = geometryMeasurements;
            _rtkClient = rtkClient;
            GeoLocationManager = locationManager;

            _appSettings.OnSettingChanged(a => a.UnitSystem,units=> {
                _displayUnits = units;
                InvalidateStatusText();
            }).DisposeWith(this);

            _appSettings.OnSettingChanged(a => a.CoordinateSystemSettings, _ => {
                InvalidateStatusText();
            }).DisposeWith(this);
        }

        /// <summary>
        /// When currentPosition is null the position rows fall back to LastReceivedPosition, but
        /// the NMEA and receiver helpers still get the original argument, so their invalid-fix
        /// handling only applies to an explicitly passed position.
        /// </summary>
        public void InvalidateStatusText(GnssPosition currentPosition = null)
        {
            PerformStatusItemUpdate(() => {
                if (!GeoLocationManager.IsListening)
                {
                    return;
                } 
                GnssPosition position = currentPosition ?? GeoLocationManager.LastReceivedPosition;
                if (position != null)
                {
                    AddPositionStatusData(position);
                }
                if (GeoLocationManager.CurrentProvider is INmeaGeoLocator nmeaProvider)
                {
                    AddNmeaStatusData(nmeaProvider, currentPosition);
                }
                if (GeoLocationManager.CurrentProvider is IMetaDataGeoLocator metaDataProvider)
                {
                    AddPositionSourceMetaData(metaDataProvider);
                }
                if (GeoLocationManager.CurrentProvider is IGnssReceiverGeoLocator receiverProvider)
                {
                    AddGnssReceiverStatusData(receiverProvider, currentPosition?.FixQuality);
                }
            }).SafeFireAndForget(Logger);
        }

        enum PositionSource
        {
            Cellular,
            Satellite,
            WiFi,
            IPAddress,
            Unknown,
            Default,
            Obfuscated
        }

        private void AddGnssReceiverStatusData(IGnssReceiverGeoLocator locator, FixQuality? currentPositionFixQuality = default)
        {
            if (locator.Receiver is ICorrectedGeoLocator correctionsReceiver)
            {
                // The correction source is blanked only when the fix is explicitly Invalid; a null
                // fix quality still shows the source.
                UpdateStatusItem(StringResources.CorrectionSource, currentPositionFixQuality == FixQuality.Invalid ? "" : correctionsReceiver.ActiveCorrectionSource.ToDisplayString());
            }

            // The NTRIP row needs a controller, a connected stream and a receiver that takes
            // corrections. Otherwise no row is added.
            if (locator.Receiver?.NtripController is {} ntripController && 
                locator.Receiver.NtripController?.ConnectedStream is { } ntripStream && 
                locator.Receiver is ICorrectedGeoLocator)
            {
                // The row is the host name, a newline, then the state text. Trim drops the
                // trailing newline when the state text is empty, for example when no datum or
                // mountpoint is known.
                var value = (ntripStream.HostName + Environment.NewLine + GetNtripStatusText(ntripController.State, locator.Receiver));
                UpdateStatusItem(StringResources.GnssStatus_NetworkRtk, value.Trim());
            }

            if (locator.Receiver?.NmeaProcessor?.LastBatteryInfo is { } batteryInfo)
            {
                // Battery readings older than two minutes, or from a disconnected receiver, are
                // not shown.
                if (batteryInfo.Elapsed < TimeSpan.FromMinutes(2))
                {
                    var isConnected = locator.Receiver?.IsConnected ?? false;
                    if (isConnected)
                    {
                        UpdateStatusItem(StringResources.Battery, batteryInfo.Percentage + "%");
                    }
                }
            }
        }

        /// <summary>
        /// Reads the position source from the provider's metadata dictionary. It expects a
        /// "Coordinate" entry that is a JObject holding an integer PositionSource. In any other
        /// shape no row is added.
        /// </summary>
        private void AddPositionSourceMetaData(IMetaDataGeoLocator meta)
        {
            if (meta.LastPositionMetaData is not { } dictionary)
            {
                return;
            }

            if (!dictionary.TryGetValue("Coordinate", out var coordinates))
            {
                return;
            }

            if (coordinates is JObject obj && obj.ContainsKey("PositionSource") == true && obj.GetValue("PositionSource") is {} value)
            {
                var source = (PositionSource)value.Value<int>();
                UpdateStatusItem(StringResources.PositionSource, source.ToString());
            }
        }

        /// <summary>
        /// Adds port rows, then, only while the NMEA feed is listening and has a processor, the
        /// update rate, fix quality and satellite rows.
        /// </summary>
        private void AddNmeaStatusData(INmeaGeoLocator nmea, GnssPosition currentPosition = null)
        {
            if (nmea.DataProvider is ISerialGnssDataProvider serialProvider)
            {
                if (!string.IsNullOrEmpty(serialProvider.PortName))
                {
                    UpdateStatusItem(StringResources.PortName, serialProvider.PortName);
                }
                // A Bluetooth port shows "yes" instead of a baud rate, and a baud rate of 0 is
                // hidden.
                if (serialProvider.IsBluetooth)
                {
                    UpdateStatusItem(StringResources.Bluetooth, "yes");
                }
                else if (serialProvider.BaudRate != 0)
                {
                    UpdateStatusItem(StringResources.Baud, serialProvider.BaudRate.ToString(CultureInfo.CurrentCulture));
                }
            }

            if (!nmea.IsListening || nmea.NmeaProcessor is null)
            {
                return;
            }
            
            // A known rate is shown in hertz. With no estimate yet, "calculating..." appears only
            // while LastReceiveTime is under ten seconds; after that the row is omitted.
            if (nmea.NmeaProcessor.EstimatedUpdateRate != ReceiverUpdateRates.Zero)
            {
                UpdateStatusItem(StringResources.UpdateRate, nmea.NmeaProcessor.EstimatedUpdateRate.AsHemisphereString() + Unit.Hertz.ShortDisplay);
            }
            else if (nmea.NmeaProcessor.LastReceiveTime < TimeSpan.FromSeconds(10))
            {
                UpdateStatusItem(StringResources.UpdateRate, "calculating...");
            }

            // if the new position is invalid and it appears that our NMEA feed has stopped
            // clear the existing fix quality (avoiding an issue where we display something that
            // doesn't match the displayed quality), otherwise use the current value.
            var fixQuality = ((currentPosition == null || currentPosition.FixQuality != FixQuality.Invalid)
                ? nmea.NmeaProcessor.FixQuality
                : FixQuality.Invalid);
                
            // this is a bit of a hack to ensure conformance with discrete RTK indicator. The NMEA always
            // indicates local SBAS/WAAS/etc corrections, but we prefer to only pay attention to those
            // when we received them as a side-effect of applying NTRIP corrections (e.g. through a base station).

            var displayQuality = fixQuality switch {
                FixQuality.RTK or FixQuality.RTKFloat when nmea is IGnssReceiverGeoLocator { Receiver: HemisphereReceiver receiver } &&
                                                       receiver.ActiveCorrectionSource is CorrectionSourceType.SBAS or CorrectionSourceType.ATLAS 
                        => $"{receiver.ActiveCorrectionSource.ToDisplayString()}{(fixQuality == FixQuality.RTK ? " Converged" : " Converging")}",
                FixQuality.RTK or FixQuality.RTKFloat when _rtkClient.ActiveSession?.IsVirtualRtk == true 
                        => $"{fixQuality.ToDisplayString()} (virtual)",
                _ => fixQuality.ToDisplayString()
            };

            UpdateStatusItem(StringResources.FixQuality, displayQuality);
            if (nmea.NmeaProcessor.SatelliteInfo is {} info)
            {
                if (info.NumberOfSatellitesInView is {} nInView)
                {
                    // Example: 8 satellites in fix out of 14 in view gives "8 of 14" under the
                    // in-fix label. With no in-fix list it gives "14" under the in-view label.
                    var satellites = info.SatellitesInFix?.Count > 0 ? $"{info.SatellitesInFix.Count} of {info.NumberOfSatellitesInView}" : info.NumberOfSatellitesInView.ToString() ?? "-";
                    UpdateStatusItem(info.SatellitesInFix?.Count > 0 ? StringResources.SatellitesInFix : StringResources.SatellitesInView, satellites);
                }
                else if (info.SatellitesInFix?.Count > 0)
                {
                    UpdateStatusItem(StringResources.SatellitesInFix, "" + info.SatellitesInFix.Count);
                }
            }
        }

        /// <summary>
        /// Rejects null positions, NaN or infinite coordinates, latitude beyond ±90 and longitude
        /// beyond ±180. The bounds are inclusive, so 90 passes and 90.5 fails.
        /// </summary>
        internal static bool IsValidPosition(GnssPosition position)
        {
            return (position != null) && 
                   !(double.IsNaN(position.Latitude) || double.IsInfinity(position.Latitude)) && 
                   !(double.IsNaN(position.Longitude) || double.IsInfinity(position.Longitude)) && 
                   (Math.Abs(position.Latitude) <= 90) && 
                   (Math.Abs(position.Longitude) <= 180);
        }

        /// <summary>
        /// Coordinates, accuracy and correction age are shown only for a valid position. Timestamps
        /// are shown when extended values are enabled. The position source is shown only for one
        /// named provider.
        /// </summary>
        private void AddPositionStatusData(GnssPosition position)
        {
            bool valid = IsValidPosition(position);
            if (valid)
            {
                if (_geometryMeasurements.GetDisplayValue(position) is {} displayValue)
                {
                    UpdateStatusItem("Position", displayValue);
                }

                if (position.Accuracy?.EstimatedHorizontalError != null)
                {
                    // The horizontal error is wrapped as a GeoDistance so it prints in the user's
                    // current unit system.
                    var value = new GeoDistance(position.Accuracy.EstimatedHorizontalError.Value);
                    UpdateStatusItem(StringResources.Accuracy, value.ToString(_displayUnits));
                }
                if (position.CorrectionAge != null)
                {
                    // The correction age uses "N1" under the current culture, so 2.345 seconds
                    // shows as "2.3".
                    UpdateStatusItem(StringResources.GnssStatus_CorrectionAgeSec, position.CorrectionAge.Value.ToString("N1"));
                }
            }

            // An invalid position forces the timestamps on, so timing remains visible when no
            // coordinates can be shown.
            var showExtendedValues = Logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug) || 
                                     TemplateDesignerViewModel.AllowAdvancedFormFeatures || 
                                     valid == false;

            if (showExtendedValues)
            {
                if (position.ReceiveTime != null)
                {
                    // Shows the local receive time plus the elapsed seconds to three decimals, for
                    // example "14:03:07.125 +0.480".
                    UpdateStatusItem(StringResources.LocalTimestamp, $"{position.ReceiveTime.Value:HH:mm:ss.fff} +{position.GetElapsedTime().TotalSeconds:N3}");
                }
                if (position.TimeStamp != null)
                {
                    UpdateStatusItem(StringResources.GNSS_Timestamp, $"{position.TimeStamp.Value:HH:mm:ss.fff}");
                }
            }

            // This exact provider name string is the only trigger for the position source row, so
            // renaming the provider removes the row.
            if (GeoLocationManager.ProviderName == "Location Services")
            {
                var source = position.PositionSourceType.ToString();
                if (_appSettings.ForceExternalLocationServices)
                {
                    source += Environment.NewLine + StringResources.EnforcingExternalLocations;
                }
                UpdateStatusItem(StringResources.PositionSource, source);
            }
        }

        /// <summary>
        /// Maps Inactive and Disconnected to the same text. With corrections applied, an RTK fix
        /// shows the datum or mountpoint from GetRtkFixStatus, and any other fix shows the
        /// applying-corrections text. Any other state throws ArgumentOutOfRangeException.
        /// </summary>
        private string GetNtripStatusText(NtripState state, IGnssReceiver receiver)
        {
            switch (state)
            {
                case NtripState.Inactive:
                case NtripState.Disconnected:
                    return "Disconnected";
                case NtripState.Connecting:
                    return "Connecting...";
                case NtripState.CorrectionsApplied:
                    var displayStream = receiver.FixQuality switch {
                        FixQuality.RTK => GetRtkFixStatus(receiver),
                        _ => StringResources.GnssStatus_ApplyingCorrections
                    };
                    return displayStream;
                default: throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Prefers the active RTK session's datum, but only while that session has corrections
        /// applied. Next it uses the NTRIP mountpoint when the controller is connected. Failing
        /// both it returns an empty string.
        /// </summary>
        private string GetRtkFixStatus(IGnssReceiver receiver)
        {
            if (_rtkClient.ActiveSession?.DatumSpecification is { } datum && 
                _rtkClient.ActiveSession?.State == NtripState.CorrectionsApplied)
            {
                // When the datum and its realization match, the epoch is shown instead, for
                // example datum D with epoch E gives "D (E)".
                if (datum.Datum == datum.Realization)
                {
                    return datum.Datum + " (" + datum.Epoch + ")";
                }
                if (datum.Realization != null)
                {
                    return datum.Datum + " (" + datum.Realization + ")";
                }
                // Reached only when the realization is null and the datum is not.
                if (datum.Datum != null)
                {
                    return datum.Datum;
                }
            }
            if (receiver is INtripDevice ntripReceiver)
            {
                if (ntripReceiver.NtripController?.Connected == true)
                {
                    if (ntripReceiver.NtripController.ConnectedStream?.Mountpoint is { } mount)
                    {
                        return mount;
                    }
                }
            }
            return "";
        }
    }
}
