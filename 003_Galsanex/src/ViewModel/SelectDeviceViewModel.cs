/*
 * Lists the devices using each license assignment and lets the user pick one to deactivate in
 * exchange for a license. The list is fetched each time the screen appears. Confirming deactivates
 * the picked device, acquires and activates a license, records the outcome on the message and
 * hides the screen. While confirmation runs, _isConfirming blocks selection changes and the
 * message's PendingConfirmation stays incomplete.
 */
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Licensing.Model; using Galsanex.Model;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

public partial class SelectDeviceViewModel : ScreenViewModel<SelectDeviceMessage>
{
  private readonly IAccountManager _accountManager;
  private DeviceInUseOption? _selectedDevice;
  private bool _isConfirming;

  public SelectDeviceViewModel(IAccountManager accountManager, ILogger logger) : base(logger)
  {
    _accountManager = accountManager;
  }

  [ObservableProperty]
  public partial System.Collections.ObjectModel.ObservableCollection<DeviceInUseOption> Devices { get; set; }

  [ObservableProperty]
  public partial bool FetchFailed { get; set; }

  public AsyncRelayCommand CancelCommand => field ??= new(async () =>
  {
    await Message.TryHide();
  });

  public RelayCommand<DeviceInUseOption> SelectDeviceCommand =>
    field ??= new(SelectDevice);

  /// <summary>
  /// Setter delegates to single-select logic.
  /// </summary>
  public DeviceInUseOption? SelectedDevice
  {
    get => _selectedDevice;
    set => SelectDevice(value);
  }

  /// <summary>
  /// Acts as a single-select toggle. With A selected, choosing B clears A and selects B, while
  /// choosing A again clears the selection. Null always clears it.
  /// </summary>
  private void SelectDevice(DeviceInUseOption? selectedDevice)
  {
    if (_isConfirming)
      return;

    if (_selectedDevice is not null)
      _selectedDevice.IsSelected = false;

    if (selectedDevice is not null && _selectedDevice != selectedDevice)
    {
      selectedDevice.IsSelected = true;
      _selectedDevice = selectedDevice;
    }
    else
    {
      _selectedDevice = null;
    }

    // Re-evaluates CanSelect, so SelectCommand is enabled only while a device is selected.
    SelectCommand.InvalidateCanExecute();
  }

  public AsyncRelayCommand SelectCommand =>
    field ??= new(ConfirmSelect, CanSelect);

  private async Task ConfirmSelect()
  {
    var message = Message;
    // Values are captured first so that they stay the same across the awaits below.
    var selectedDevice = _selectedDevice;
    if (message == null || selectedDevice == null)
      return;

    // Continuations run asynchronously, so code awaiting PendingConfirmation does not run inline
    // inside TrySetResult in the finally block.
    var confirmation = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

    try
    {
      // Set before the first await, so code waiting on the message sees the pending task for the
      // whole operation.
      message.PendingConfirmation = confirmation.Task;
      _isConfirming = true;

      // Deactivate the existing device first to free a slot, then acquire the new one.
      var licenseAssignment = selectedDevice.LicenseAssignment;
      // Any failure from this lookup or from the calls below is handled by the catch block.
      var assignmentManager = _accountManager.LicenseAssignmentManagers[licenseAssignment.TargetProduct];
      Logger.LogInformation("Deactivating device {0}", selectedDevice.Device.Name);
      await assignmentManager.DeactivateLicenseAsync(licenseAssignment, selectedDevice.Device.Id);
      var license = await assignmentManager.AcquireAndActivateLicense(licenseAssignment);

      // This is true only when a license was actually returned.
      message.DeactivatedDevice = selectedDevice.Device != null && license != null;
    }
    catch (Exception exception)
    {
      if (exception.IsNetworkException())
        Logger.LogWarning("network connectivity problems caused device deactivation failure");
      else
        Logger.LogError(exception, "Failed to deactivate device");
      await ToastNotification.ShowError(StringResources.SelectDevice_FailedToDeactivate);
      // Returning keeps the screen open so the user can retry; the finally block still runs first.
      return;
    }
    finally
    {
      confirmation.TrySetResult();
      _isConfirming = false;
    }

    if (!message.HasBeenHidden)
      await message.TryHide().ConfigureAwait(false);
  }

  public AsyncRelayCommand FetchDevicesCommand =>
    field ??= new AsyncRelayCommand(FetchDevices);

  public override async Task OnAppeared(SelectDeviceMessage message)
  {
    await base.OnAppeared(message);
    // Devices are reloaded on every appearance, replacing the previous list.
    await FetchDevices();
  }

  private bool CanSelect()
  {
    return _selectedDevice != null;
  }

  private async Task FetchDevices()
  {
    var progressMessage = new ProgressMessage(null);
    await progressMessage.Show();
    try
    {
      List<DeviceInUseOption> deviceInUseOptions = new();
      // Assignments are queried one after another. Any failure discards everything collected so
      // far.
      foreach (var licenseAssignment in Message.LicenseAssignments)
      {
        var licenseAssignmentManager =
          _accountManager.LicenseAssignmentManagers[licenseAssignment.TargetProduct];
        var info = await licenseAssignmentManager.FetchDevicesAsync(licenseAssignment);
        deviceInUseOptions.AddRange(info.Select(x => new DeviceInUseOption(x, licenseAssignment)));
      }

      // Sorted ascending, so devices whose refresh token was used longest ago come first.
      Devices = new(deviceInUseOptions.OrderBy(d => d.Device.RefreshTokenLastUsed));
      FetchFailed = false;
    }
    catch (Exception exception)
    {
      Logger.LogError(exception, null);
      await ToastNotification.ShowError(StringResources.SelectDevice_CouldNotRetrieveDevices);
      // Devices keeps its previous contents; only the flag reports the failure.
      FetchFailed = true;
    }
    finally
    {
      // In the finally block, so the progress indicator is removed even after an error.
      await progressMessage.Hide();
    }
  }
}

/// <summary>
/// Pairs a device with the assignment it was fetched under, so confirmation can find the matching
/// assignment manager.
/// </summary>
public class DeviceInUseOption : ViewModelBase
{
  public DeviceDetails Device { get; init; }

  public LicenseAssignment LicenseAssignment { get; init; }

  private bool _isSelected;

  public bool IsSelected
  {
    get => _isSelected;
    // SetProperty raises a change notification only when the value actually changes.
    set => SetProperty(ref _isSelected, value);
  }

  public DeviceInUseOption(DeviceDetails deviceDetails, LicenseAssignment licenseAssignment)
  {
    Device = deviceDetails;
    LicenseAssignment = licenseAssignment;
  }
}
