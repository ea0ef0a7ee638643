/*
 * Collects the positioning sources an Android device can offer and wraps each as a service-backed
 * geo-locator proxy. The constructor always creates a Location Services proxy, using fused
 * location when supported. It creates an internal GPS proxy only when the system GPS provider is
 * enabled, and that proxy then becomes the initial current provider. DetectAvailableProviders adds
 * these proxies and then runs Bluetooth discovery. Discovery keeps Geode receivers by name, and
 * other non-BLE devices that advertise the serial port UUID or the positioning service class.
 * Bluetooth proxies are cached by device address and disposed with the manager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Content;
using Android.Locations;
using Android.OS;
using AndroidX.Core.Location;
using SELVEREN.Android.Platform.Core.Location;
using LorroMex;
using LorroMex.Android;
using LorroMex.Android.Bluetooth;
using LorroMex.Logging;
using GARRINIX.Android.Services;
using GARRINIX.Devices;
using SELVEREN.Platform.Android.Core.Utilities;

namespace GARRINIX.Android;

public class DefaultGeoLocationManager<T> : GeoLocationManager where T : GeoLocatorService
{
    private readonly BluetoothDeviceDiscover _bluetoothDiscoverer;
    /// <summary>
    /// Keyed by Bluetooth address; a device with no address is stored under the empty string.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServiceGeoLocatorProxy<T>> _cachedBluetoothLocators = new();
    private readonly ServiceGeoLocatorProxy<T> _locationServices;
    private readonly ServiceGeoLocatorProxy<T>? _nmeaListener;

    public DefaultGeoLocationManager(IPermissionsService permissions, ILogger logger) : base(logger)
    {
        // Both configurations share the display name, so only the configuration shows whether
        // fused location is used.
        _locationServices = FusedLocationGeoLocator.IsSupported
            ? new ServiceGeoLocatorProxy<T>("Location Services", GeoLocatorServiceConfiguration.Fused)
            : new ServiceGeoLocatorProxy<T>("Location Services", GeoLocatorServiceConfiguration.LocationServices);

        // The system service may be unavailable, in which case no internal GPS proxy is created.
        var locationManager = (LocationManager?) global::Android.App.Application.Context.GetSystemService(Context.LocationService);
        // Internal GPS is offered only while the GPS provider is enabled; otherwise Location
        // Services becomes the starting provider.
        if (locationManager is not null && locationManager.IsProviderEnabled(LocationManager.GpsProvider))
        {
            string? chipset = LocationManagerCompat.GetGnssHardwareModelName(locationManager);
            Logger.Info($"Internal GPS: {chipset}");
            _nmeaListener = new ServiceGeoLocatorProxy<T>("Internal GPS",
                                                          GeoLocatorServiceConfiguration.Nmea);
            CurrentProvider = _nmeaListener;
        }
        else
        {
            Logger.Warn("No built in GPS provider enabled");
            CurrentProvider = _locationServices;
        }

        _bluetoothDiscoverer = new BluetoothDeviceDiscover(permissions, Logger);
    }

    protected override async Task DetectAvailableProviders(ProviderCollection providerCollection, CancellationToken cancellationToken)
    {
        // Base providers are added first, then Location Services, then internal GPS if present,
        // and finally Bluetooth devices in discovery order.
        await base.DetectAvailableProviders(providerCollection, cancellationToken);

        providerCollection.AddProvider(_locationServices);
        if (_nmeaListener is not null)
        {
            providerCollection.AddProvider(_nmeaListener);
        }

        await DetectBluetoothProviders(cancellationToken, providerCollection);
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Base disposal runs before the cached Bluetooth proxies are disposed one by one.
        await base.DisposeAsync(disposing);

        foreach (ServiceGeoLocatorProxy<T> item in _cachedBluetoothLocators.Values)
        {
            await item.TryDisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task DetectBluetoothProviders(CancellationToken cancellationToken, ProviderCollection detectedProviders)
    {
        try
        {
            // The whole discovery is capped at 24 seconds, and the caller's token can end it
            // sooner.
            using var timeoutTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(24));
            using var combinedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutTokenSource.Token);

            await _bluetoothDiscoverer.DiscoverDevices(async device =>
                                                       {
                                                           Logger.Debug($"Discovered bluetooth {device.Type} device: {device.Name} {device.Alias} {device.BluetoothClass?.MajorDeviceClass}");

                                                           // Falls back to the address and then to an empty
                                                           // string, so the name checks never see null.
                                                           string name = device.Name ?? device.Address ?? string.Empty;
                                                           switch (device)
                                                           {
                                                               // A Geode name is accepted whatever the device type,
                                                               // so BLE Geodes are not dropped by the next case.
                                                               case var _ when ReceiverDetectionHelper.IsGeode(name):
                                                                   // all is well
                                                                   break;

                                                               // Reached only for non-Geode names; these BLE
                                                               // devices are rejected without an SDP query.
                                                               case { Type: BluetoothDeviceType.Le }:
                                                                   // BLE devices can be filtered out without going through extra work for any device that isn't a Geode
                                                                   Logger.Debug($"Filtering out {name} because it is a BLE device");
                                                                   return;

                                                               default:
                                                               {
                                                                   // isn't a geode, so need verify that its one we care about.
                                                                   // --> could be slow because it requires a network round trip for the SDP request
                                                                   ParcelUuid[]? uuids = device.GetUuids() ?? [];
                                                                   // UUIDs the device already reports are used as they
                                                                   // are; an SDP query is made only when it reports
                                                                   // none.
                                                                   if (uuids.Length == 0)
                                                                   {
                                                                       // Each SDP query gets its own 8-second limit, linked
                                                                       // with the caller's token rather than the 24-second
                                                                       // discovery limit.
                                                                       using var discoveryTimeoutTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                                                                       using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(discoveryTimeoutTokenSource.Token, cancellationToken);

                                                                       var receiver = new BluetoothServiceUuidReceiver(device, linkedTokenSource.Token);

                                                                       try
                                                                       {
                                                                           var filter = new IntentFilter(BluetoothDevice.ActionUuid);
                                                                           // The receiver is registered before
                                                                           // FetchUuidsWithSdp so the UUID broadcast cannot
                                                                           // arrive unheard; the finally block unregisters it
                                                                           // on every path.
                                                                           global::Android.App.Application.Context.RegisterReceiver(receiver, filter);
                                                                           // When the fetch cannot start, uuids stays empty,
                                                                           // and the device is kept only if its class reports
                                                                           // positioning.
                                                                           if (device.FetchUuidsWithSdp())
                                                                           {
                                                                               uuids = await receiver.GetUuids().ConfigureAwait(false);
                                                                           }
                                                                       }
                                                                       finally
                                                                       {
                                                                           global::Android.App.Application.Context.UnregisterReceiver(receiver);
                                                                       }
                                                                   }

                                                                   // Entries with a null UUID are skipped; the flag is
                                                                   // set when any remaining UUID equals the serial port
                                                                   // profile UUID.
                                                                   bool hasSerialPortService = uuids.Select(x => x.Uuid).Where(v => v is not null).Any(u => u.CompareTo(BluetoothConstants.SerialPortUUID) == 0);
                                                                   bool isPositioningDevice = device.BluetoothClass?.HasService(ServiceClass.Positioning) ?? false;
                                                                   // Either the positioning service class or the serial
                                                                   // port UUID is enough to keep the device.
                                                                   if (!isPositioningDevice && !hasSerialPortService)
                                                                   {
                                                                       Logger.Debug($"Filtering out {name} {device?.BluetoothClass}");
                                                                       return;
                                                                   }

                                                                   break;
                                                               }
                                                           }

                                                           string deviceName = device.GetDisplayName();
                                                           // Both the add and update factories build a fresh
                                                           // proxy, so rediscovering an address replaces the
                                                           // cached proxy with one made from the current device
                                                           // object.
                                                           ServiceGeoLocatorProxy<T> provider = _cachedBluetoothLocators.AddOrUpdate(device.Address ?? string.Empty,
                                                                                                                                      key => new ServiceGeoLocatorProxy<T>(deviceName,
                                                                                                                                                                           GeoLocatorServiceConfiguration.ForBluetooth(device)),
                                                                                                                                      (key, old) => new ServiceGeoLocatorProxy<T>(deviceName,
                                                                                                                                                                                  GeoLocatorServiceConfiguration.ForBluetooth(device)));
                                                           detectedProviders.AddProvider(provider);
                                                       }, combinedCancellation.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every failure, including the 24-second timeout or cancellation, is logged and
            // swallowed. Providers added before the failure stay in the collection, and detection
            // still completes.
            Logger.Error("Bluetooth discovery was unsuccessful", ex);
        }
    }

    /// <summary>
    /// Turns the UUID broadcast for one device into a task that GetUuids returns.
    /// </summary>
    private sealed class BluetoothServiceUuidReceiver : BroadcastReceiver
    {
        private readonly BluetoothDevice _device;
        private readonly TaskCompletionSource<ParcelUuid[]?> _completion = new();

        public BluetoothServiceUuidReceiver(BluetoothDevice device, CancellationToken cancellationToken)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            // Cancelling the token, for example when the 8-second limit passes, cancels the task
            // returned by GetUuids.
            cancellationToken.Register(() => _completion.TrySetCanceled(cancellationToken));
        }

        public Task<ParcelUuid[]?> GetUuids() => _completion.Task;

        public override void OnReceive(Context? context, Intent? intent)
        {
            // Broadcasts with any other action are ignored.
            if (intent?.Action != BluetoothDevice.ActionUuid)
            {
                return;
            }

            var device = intent.GetParcelableExtra(BluetoothDevice.ExtraDevice) as BluetoothDevice;
            // The broadcast is matched to the target by device name, not address; the first match
            // completes the task, and later ones have no effect.
            if (device?.Name == _device.Name)
            {
                // The UUIDs are read from the broadcast's device object, or an empty array when it
                // reports none.
                _completion.TrySetResult(device?.GetUuids() ?? Array.Empty<ParcelUuid>());
            }
        }
    }
}
