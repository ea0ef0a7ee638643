/*
 * Wraps a native Bluetooth discovery and pairing step behind a command and reports the outcome
 * through two async events. The constructor creates the command only when the discoverer says a
 * native flow is needed. Running the command awaits the discoverer, then awaits the
 * DiscoveryAndPairingFinished subscribers. Any exception on that path goes to a single handler,
 * which shows a toast chosen by the error kind, logs the unexpected cases and raises
 * DiscoveryFailed.
 */
#nullable enable
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// A reusable view model for preforming native bluetooth discovery
    /// </summary>
    public class NativeBluetoothDiscoveryViewModel
    {

        /// <summary>
        /// Fires when discovery has finished.
        /// </summary>
        public event EventHandler<AsyncEventArgs>? DiscoveryAndPairingFinished;

        /// <summary>
        /// Fires when bluetooth discovery has failed.
        /// </summary>
        public event EventHandler<AsyncEventArgs>? DiscoveryFailed;
        
        /// <summary>
        /// Creates a new instance of <see cref="NativeBluetoothDiscoveryViewModel"/>
        /// </summary>
        public NativeBluetoothDiscoveryViewModel(INativeBluetoothDeviceDiscoverer bluetoothDeviceDiscoverer, ILogger logger)
        {
            _bluetoothDeviceDiscoverer = bluetoothDeviceDiscoverer;
            _logger = logger;
            // When no native discoverer is required the command property stays null, so views
            // bound to it get no command to run.
            if (_bluetoothDeviceDiscoverer.RequiresNativeBluetoothDeviceDiscoverer)
                ShowNativeBluetoothDeviceDiscovererCommand = new AsyncRelayCommand(ShowNativeBluetoothDeviceDiscoverer);
        }

        private async Task ShowNativeBluetoothDeviceDiscoverer()
        {
            try
            {
                await _bluetoothDeviceDiscoverer.ShowNativeBluetoothDeviceDiscoverer();
                // The null check skips the await when nothing is subscribed; the handlers receive
                // null event args.
                if (DiscoveryAndPairingFinished != null)
                    await DiscoveryAndPairingFinished.InvokeAsync(this, null!);
            }
            catch (Exception ex)
            {
                // The try also wraps the finished handlers, so an exception thrown by a subscriber
                // is reported as a discovery failure.
                await HandleBluetoothDiscoveryException(ex);
            }
        }

        private async Task HandleBluetoothDiscoveryException(Exception ex)
        {
            switch (ex)
            {
                case BluetoothDiscoveryResultException epex:
                    // Each known error kind shows its own message and is not rethrown, so the
                    // caller's command completes normally.
                    switch (epex.Error)
                    {
                        case BluetoothDiscoveryResultError.NotFound:
                            await ToastNotification.ShowWarning(StringResources.Bluetooth_NotFound);
                            break;
                        case BluetoothDiscoveryResultError.Cancelled:
                            // A cancellation uses a plain toast shown for 8 seconds rather than a
                            // warning.
                            await ToastNotification.Show(StringResources.Bluetooth_CancelledConnecting, timeout: TimeSpan.FromSeconds(8));
                            break;
                        case BluetoothDiscoveryResultError.Failed:
                            await ToastNotification.ShowWarning(StringResources.Bluetooth_FailedToConnect);
                            // Of the known error kinds, only Failed is logged.
                            _logger.LogWarning(ex, "Exception while natively discovering bluetooth devices.");
                            break;
                        case BluetoothDiscoveryResultError.BluetoothDisabled:
                            await ToastNotification.ShowWarning(StringResources.Bluetooth_Disabled);
                            break;
                        case BluetoothDiscoveryResultError.AlreadyConnected:
                            await ToastNotification.ShowWarning(StringResources.Bluetooth_AlreadyConnected);
                            break;
                        default:
                            // An Error value outside the five listed cases throws here, which
                            // leaves the method before DiscoveryFailed is raised.
                            throw new ArgumentOutOfRangeException();
                    }
                    break;
                default:
                    await ToastNotification.ShowError(StringResources.Bluetooth_DiscoveryError);
                    _logger.LogError(ex, "Exception while natively discovering bluetooth devices.");
                    break;
            }

            // This runs after every handled case, whether or not the error was logged.
            await DiscoveryFailed.InvokeAsync(this, null!);
        }
        
        private readonly INativeBluetoothDeviceDiscoverer _bluetoothDeviceDiscoverer;
        private readonly ILogger _logger;
        
        /// <summary>
        /// A command to invoke the native bluetooth device discoverer
        /// </summary>
        public AsyncRelayCommand? ShowNativeBluetoothDeviceDiscovererCommand { get; }
    }
}
