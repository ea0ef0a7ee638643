/*
 * Extends the shared geolocation manager for Windows desktop. It finds location providers and adds
 * them to a provider collection: the platform location sensor, wired serial ports, and Bluetooth
 * devices that pass an RFCOMM/positioning check. Found locators are cached by device ID, so a
 * rediscovered device replaces its earlier locator. When a provider is enabled, its port info is
 * written as JSON to the settings directory, and that file is read back at construction. Capture
 * and navigation sessions are wrapped to keep the machine awake, and system power events stop
 * listening on suspend and restart it on resume.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reactive;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.DependencyInjection;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Devices;
using GARRINIX.Android;
using GARRINIX.Positioning;
using GARRINIX.Windows.Services;
using GARRINIX.Windows.Bluetooth;
using DorneBex.Core.Windows.Bluetooth;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Galsanex.Model;
using Galsanex.Data;
using Galsanex.Wpf.Properties;
using Galsanex.Wpf.Services;

namespace Galsanex.Wpf;

public class WpfGeoLocationManager : GeoLocationManager
{
  private readonly ILocations _locations;
  private readonly ILoggerFactory _loggerFactory;
  private readonly IPermissionsService _permissions;
  private readonly IGnssReceiverHost _receiverHost;
  /// <summary>
  /// Keyed by SerialPortInfo.DeviceId, ignoring case. Bluetooth entries are removed only by the
  /// watcher's Removed handler, and serial-port entries are never removed here.
  /// </summary>
  private readonly ConcurrentDictionary<string, IGeoLocator> _cachedLocators =
    new ConcurrentDictionary<string, IGeoLocator>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Set only when a suspend arrives while listening, and cleared on the next resume, so only the
  /// first resume after such a suspend restarts listening.
  /// </summary>
  private bool _attemptReconnectOnResume;
  // the base logger, seen as the Microsoft logger it wraps
  private new MicrosoftLoggerAdapter Logger => (MicrosoftLoggerAdapter)base.Logger;

  public WpfGeoLocationManager(
    IGnssReceiverHost receiverHost,
    IPermissionsService permissions,
    ILocations locations,
    ILoggerFactory loggerFactory
  ) : base(new MicrosoftLoggerAdapter(loggerFactory.CreateLogger<WpfGeoLocationManager>()))
  {
    _receiverHost = receiverHost;
    _permissions = permissions;
    _locations = locations;
    _loggerFactory = loggerFactory;

    // Runs inside the constructor, so it can only act on whatever CurrentProvider the base
    // constructor left in place.
    LoadSavedPortInfo();
    // SystemEvents is static and holds this handler, so DisposeAsync must unsubscribe or this
    // manager stays reachable.
    SystemEvents.PowerModeChanged += WhenPowerChanges;
  }

  public override async Task EnableProvider(IGeoLocator locator)
  {
    // The base call runs first so that CurrentProvider already reflects the newly enabled locator
    // before it is persisted.
    await base.EnableProvider(locator).ConfigureAwait(false);
    if (CurrentProvider is SerialPortGeolocator serialPortGeolocator)
    {
      SerialPortInfo portInfo = serialPortGeolocator.PortInfo;
      SavePortInfo(portInfo);
    }
    else if (CurrentProvider is IPortInfoGeoLocator portInfoGeoLocator)
    {
      SerialPortInfo portInfo = portInfoGeoLocator.PortInfo;
      SavePortInfo(portInfo);
    }
    else if (CurrentProvider is UwpGeolocator)
    {
      // The platform sensor has no port, so a marker DeviceId equal to the class name is saved;
      // LoadSavedPortInfo checks for that exact string.
      SavePortInfo(new SerialPortInfo { DeviceId = nameof(UwpGeolocator) });
    }
    else
    {
      Logger.LogWarning($"Cannot persist port info for {CurrentProvider}");
      // Passing null deletes any existing saved file, so an unpersistable provider is not restored
      // on the next start.
      SavePortInfo(null);
    }
  }

  protected override async Task DetectAvailableProviders(
    ProviderCollection providerCollection,
    CancellationToken cancellationToken
  )
  {
    // Detection runs in stages: base providers, then the platform sensor if TryCreate succeeds,
    // then serial ports, then a Bluetooth watch. The serial and Bluetooth stages each have their
    // own try, so a failure in one does not skip the other.
    await base.DetectAvailableProviders(providerCollection, cancellationToken).ConfigureAwait(false);
    if (UwpGeolocator.TryCreate(new MicrosoftLoggerAdapter(_loggerFactory.CreateLogger<UwpGeolocator>()), out UwpGeolocator? uwpGeolocator))
    {
      providerCollection.AddProvider(uwpGeolocator);
    }

    try
    {
      // Serial ports first (wired GNSS)
      IList<SerialPortInfo>? serialPortInfos = await SerialPortHelper
        .GetSerialPortInfos(Logger, cancellationToken)
        .ConfigureAwait(false);
      if (serialPortInfos is not null)
      {
        // The `!= true` comparison drops only ports flagged as Bluetooth, which arrive through the
        // watcher below. Ports whose flag is null are kept.
        foreach (SerialPortInfo portInfo in serialPortInfos.Where(r => r.IsBluetoothSerial != true))
        {
          CacheLocator(portInfo, null, providerCollection);
          // A cancellation thrown here is caught by the general catch below and logged as a
          // warning, and the method still goes on to the Bluetooth stage.
          cancellationToken.ThrowIfCancellationRequested();
        }
      }
    }
    catch (Exception e)
    {
      Logger.LogWarning(e, e.Message);
      // ignored by design, we fall back to Uwp sensors or other devices
    }

    try
    {
      using BluetoothDeviceWatcher watcher = new BluetoothDeviceWatcher(
        _permissions,
        _loggerFactory.CreateLogger<BluetoothDeviceWatcher>(),
        HasSerialRfComm
      );
      watcher.Detected += (
        (_, detectedDeviceInfo) =>
        {
          // Nameless devices are skipped for now. A later Updated event carrying a name goes
          // through the same path and adds them then.
          if (string.IsNullOrWhiteSpace(detectedDeviceInfo.Name))
          {
            Logger.LogInformation(
              $"Not including detected bluetooth ID {detectedDeviceInfo.Id} because it does not yet have a name"
            );
            return;
          }

          // DeviceId prefers the MAC address and falls back to the Windows device ID. The Removed
          // handler derives its key the same way, so a removal finds the cached entry.
          var portInfo = new SerialPortInfo
          {
            DisplayName = detectedDeviceInfo.Name,
            DeviceId = BluetoothDeviceWatcher.GetMacAddress(detectedDeviceInfo) ?? detectedDeviceInfo.Id,
            IsBluetoothSerial = true
          };
          CacheLocator(portInfo, detectedDeviceInfo, providerCollection);
        }
      );
      watcher.Updated += (
        (_, updatedDeviceInfo) =>
        {
          if (string.IsNullOrWhiteSpace(updatedDeviceInfo.Name))
          {
            Logger.LogInformation(
              $"Not including detected bluetooth ID {updatedDeviceInfo.Id} still does not have a name"
            );
            return;
          }

          var portInfo = new SerialPortInfo
          {
            DisplayName = updatedDeviceInfo.Name,
            DeviceId = BluetoothDeviceWatcher.GetMacAddress(updatedDeviceInfo) ?? updatedDeviceInfo.Id,
            IsBluetoothSerial = true
          };
          CacheLocator(portInfo, updatedDeviceInfo, providerCollection);
        }
      );
      watcher.Removed += (
        (_, removedDeviceInfo) =>
        {
          string deviceId = BluetoothDeviceWatcher.GetMacAddress(removedDeviceInfo) ?? removedDeviceInfo.Id;
          // Only a locator still in the cache is removed from the collection; an unknown ID is
          // ignored.
          if (_cachedLocators.TryRemove(deviceId, out IGeoLocator? cachedLocator))
          {
            providerCollection.RemoveProvider(cachedLocator);
          }
        }
      );
      // Awaited with a 20-second span; the Detected, Updated and Removed handlers can change the
      // collection while this is pending.
      await watcher.DiscoverBluetoothDevicesAsync(cancellationToken, TimeSpan.FromSeconds(20)).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
    }
    catch (Exception e)
    {
      Logger.LogWarning(e, e.Message);
      // Every failure is logged, but only an InvalidOperationException also shows the user a
      // toast, prefixed with a localized message.
      if (e is InvalidOperationException)
      {
        await ToastNotification
          .ShowWarning($"{StringResources.BluetoothDiscovery_FailedPrefix}" + e.Message)
          .ConfigureAwait(false);
      }

      // ignored by design, we fall back to Bluetooth sensors, or Uwp, or other devices
    }
  }

  protected override ValueTask DisposeAsync(bool disposing)
  {
    if (disposing)
    {
      SystemEvents.PowerModeChanged -= WhenPowerChanges;
    }

    return base.DisposeAsync(disposing);
  }

  public override async Task<IGeoLocationSession> StartCaptureSession()
  {
    var session = await base.StartCaptureSession().ConfigureAwait(false);
    // Both session kinds are wrapped, so sleep prevention lasts from session start until the
    // caller disposes the returned session.
    return new SleepPreventingGeoLocationSession(session);
  }

  public override async Task<IGeoLocationSession> StartNavigationSession()
  {
    var session = await base.StartNavigationSession().ConfigureAwait(false);
    return new SleepPreventingGeoLocationSession(session);
  }

#region Geolocation detection helper functions

  // class intended to prevent sleep while a session is running
  private sealed class SleepPreventingGeoLocationSession : IGeoLocationSession
  {
    private readonly IGeoLocationSession _session;
    private readonly SleepPreventer _sleepPreventer;

    public SleepPreventingGeoLocationSession(IGeoLocationSession session)
    {
      _session = session;
      _sleepPreventer = new SleepPreventer();
    }

    public void Dispose()
    {
      // The sleep preventer is released before the inner session is disposed.
      _sleepPreventer.Dispose();
      _session.Dispose();
    }

    /// <summary>
    /// Positions come straight from the inner session; the wrapper adds nothing to the stream.
    /// </summary>
    public IObservable<GnssPosition> PositionCaptured => _session.PositionCaptured;
  }

  private void CacheLocator(
    SerialPortInfo portInfo,
    Windows.Devices.Enumeration.DeviceInformation? deviceInformation,
    ProviderCollection providerCollection
  )
  {
    IGeoLocator? replaced = null;
    // A new locator is built whether or not the key exists. The update delegate also records the
    // old locator in `replaced`, which decides the branch below.
    IGeoLocator cachedLocator = _cachedLocators.AddOrUpdate(
      portInfo.DeviceId,
      _ => CreateGeolocator(portInfo, deviceInformation),
      (_, existing) =>
      {
        replaced = existing!;
        return CreateGeolocator(portInfo, deviceInformation);
      }
    );

    if (replaced is not null)
    {
      // Example: a device with ID "COM3" is current but idle, and is detected again. The old
      // locator is swapped out of the collection and the new one becomes current. If the old
      // locator is listening or is not current, the new one is added and the old one is not
      // removed here.
      if (CurrentProvider == replaced && CurrentProvider.IsListening == false)
      {
        // in this case, we blindly replace the current provider when the port info changes,
        // (i.e. the user connects a different device on the same port),
        // so we configure as soon as possible to
        Logger.LogInformation(
          $"Replaced {replaced.ProviderName} with {portInfo.DisplayName ?? deviceInformation?.Name}"
        );
        providerCollection.RemoveProvider(replaced);
        providerCollection.AddProvider(cachedLocator);
        CurrentProvider = cachedLocator;
      }
      else
      {
        Logger.LogInformation(
          $"Discovered updated location device {portInfo.DisplayName ?? deviceInformation?.Name} previous: {replaced.ProviderName}"
        );
        providerCollection.AddProvider(cachedLocator);
      }
    }
    else
    {
      Logger.LogInformation($"Adding detected location provider {cachedLocator.ProviderName}");
      providerCollection.AddProvider(cachedLocator);
    }
  }

  private IGeoLocator CreateGeolocator(SerialPortInfo portInfo, Windows.Devices.Enumeration.DeviceInformation? bluetoothDeviceInformation = null)
  {
    // There are four outcomes. With Bluetooth device info, a Geode device gets a lazy receiver and
    // anything else gets a DataProviderGeoLocator, both over a Bluetooth data provider. Without
    // it, a Geode device gets a lazy receiver over a serial data provider and anything else gets a
    // plain SerialPortGeolocator.
    if (bluetoothDeviceInformation != null)
    {
      if (ReceiverDetectionHelper.IsGeode(portInfo))
      {
        return new LazyGnssReceiverGeoLocator(
          portInfo,
          _receiverHost,
          new MicrosoftLoggerAdapter(_loggerFactory.CreateLogger<LazyGnssReceiverGeoLocator>()),
          async t => await BluetoothGnssDataProvider.Create(bluetoothDeviceInformation, _permissions, _loggerFactory.CreateLogger<BluetoothGnssDataProvider>(), t)
        );
      }

      return new DataProviderGeoLocator(
        portInfo,
        new MicrosoftLoggerAdapter(_loggerFactory.CreateLogger<DataProviderGeoLocator>()),
        async t => await BluetoothGnssDataProvider.Create(bluetoothDeviceInformation, _permissions, _loggerFactory.CreateLogger<BluetoothGnssDataProvider>(), t)
      );
    }

    if (ReceiverDetectionHelper.IsGeode(portInfo))
    {
      return new LazyGnssReceiverGeoLocator(
        portInfo,
        _receiverHost,
        new MicrosoftLoggerAdapter(_loggerFactory.CreateLogger<LazyGnssReceiverGeoLocator>()),
        _ => Task.FromResult<IGnssDataProvider>(SerialPortGnssDataProvider.Create(portInfo, new MicrosoftLoggerAdapter(_loggerFactory.CreateLogger<SerialPortGnssDataProvider>())))
      );
    }

    // Plain serial locators get their port through the PortInfo property; this is the type whose
    // PortInfo EnableProvider saves first.
    return new SerialPortGeolocator(new MicrosoftLoggerAdapter(_loggerFactory.CreateLogger<SerialPortGeolocator>())) { PortInfo = portInfo };
  }

  private string GetPortInfoFilePath()
  {
    return Path.Combine(_locations.SettingsDirectory, "portInfo.json");
  }

  private async Task<bool> HasSerialRfComm(Windows.Devices.Enumeration.DeviceInformation deviceInformation)
  {
    try
    {
      // Devices named as Geode are accepted by name alone, with no device or service lookup.
      if (ReceiverDetectionHelper.IsGeode(deviceInformation.Name))
      {
        // For some reason things like the Bluetooth MC cannot get services for the id..?
        return true;
      }

      using var bluetoothDevice = await Windows.Devices.Bluetooth.BluetoothDevice
        .FromIdAsync(deviceInformation.Id);
      
      // The cached RFCOMM lookup is tried first; the slower uncached query runs only when the
      // cache returns no serial-port service.
      var cachedServices = await bluetoothDevice.GetRfcommServicesForIdAsync(
        Windows.Devices.Bluetooth.Rfcomm.RfcommServiceId.SerialPort,
        Windows.Devices.Bluetooth.BluetoothCacheMode.Cached);
      var cachedService = cachedServices.Services.FirstOrDefault();
      var service = cachedService 
        ?? (await bluetoothDevice.GetRfcommServicesForIdAsync(
        Windows.Devices.Bluetooth.Rfcomm.RfcommServiceId.SerialPort,
        Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached))
          .Services.FirstOrDefault();
      bool hasRfCommService = service is not null;
      // A positioning capability in the device class is enough on its own, even when no
      // serial-port RFCOMM service was found.
      if (bluetoothDevice.ClassOfDevice.ServiceCapabilities.HasFlag(
            Windows.Devices.Bluetooth.BluetoothServiceCapabilities.PositioningService
          ))
      {
        return true;
      }

      return hasRfCommService;
    }
    catch
    {
      // Error is typically due to access denied
      return false;
    }
  }

  private void LoadSavedPortInfo()
  {
    // A missing settings directory or file leaves CurrentProvider untouched.
    if (Directory.Exists(_locations.SettingsDirectory) == false)
    {
      return;
    }

    string filePath = GetPortInfoFilePath();
    if (File.Exists(filePath) == false)
    {
      return;
    }

    try
    {
      string json = File.ReadAllText(filePath);
      SerialPortInfo? portInfo = JsonConvert.DeserializeObject<SerialPortInfo>(json);

      // The platform sensor is restored only if the marker matches and TryCreate succeeds.
      // Otherwise the saved info is applied only when the current provider is already a
      // SerialPortGeolocator, and that info may be null if the file holds "null".
      if (portInfo?.DeviceId == nameof(UwpGeolocator)
          && UwpGeolocator.TryCreate(new MicrosoftLoggerAdapter(_loggerFactory.CreateLogger<UwpGeolocator>()), out var uwpGeolocator))
      {
        CurrentProvider = uwpGeolocator;
      }
      else if (CurrentProvider is SerialPortGeolocator geolocator)
      {
        geolocator.PortInfo = portInfo;
      }
    }
    catch (Exception e)
    {
      Logger.LogError(e, e.Message);
      // ignore, user will configure port again
    }
  }

  private void SavePortInfo(SerialPortInfo? portInfo)
  {
    try
    {
      if (Directory.Exists(_locations.SettingsDirectory) == false)
      {
        Directory.CreateDirectory(_locations.SettingsDirectory);
      }

      string filePath = GetPortInfoFilePath();
      // Null deletes only an existing file; with no file present, execution falls through and
      // writes the JSON text "null", which LoadSavedPortInfo reads back as null.
      if (portInfo is null && File.Exists(filePath))
      {
        Logger.LogWarning("Deleting port info");
        File.Delete(filePath);
        return;
      }

      string json = JsonConvert.SerializeObject(portInfo);
      File.WriteAllText(filePath, json);
    }
    catch (Exception e)
    {
      Logger.LogError(e, e.Message);
      // ignore, user will configure port again
    }
  }
  
  /// <summary>
  /// An async void handler: each await sits in its own try so no exception escapes onto the event
  /// thread.
  /// </summary>
  private async void WhenPowerChanges(object sender, PowerModeChangedEventArgs e)
  {
    if (CurrentProvider is not null)
    {
      if (e.Mode == PowerModes.Suspend && IsListening)
      {
        try
        {
          _attemptReconnectOnResume = true;
          // On suspend only the current provider is stopped, not the whole manager; the resume
          // branch stops the manager as a whole before restarting.
          await CurrentProvider.StopListeningAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
          Logger.LogError(ex, "Failed to dispose location provider during suspend");
          // Nothing else we can do.
        }
      }
      else if (e.Mode == PowerModes.Resume && _attemptReconnectOnResume)
      {
        _attemptReconnectOnResume = false;
        Logger.LogInformation("Restarting geolocation listening after receiving power resume event");
        // In case the power reset _did_ invalidate the Bluetooth serial port, stop listening, and restart
        // SleepPreventer will only turn false if stop listening is called.
        try
        {
          await StopListeningAsync().ConfigureAwait(false);
        }
        catch
        {
          // Probably not already listening, fails silently
        }
        
        try
        {
          // Listening restarts with the last ListenConfig, or with a 1-second interval and zero
          // distance if there is none.
          await StartListeningAsync(ListenConfig?.minimumTime ?? TimeSpan.FromSeconds(1), ListenConfig?.minimumDistance ?? 0).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
          Logger.LogError(ex, "Failed to restart location listener");
          // Nothing else we can do.
        }
      }
    }
  }

#endregion
}
