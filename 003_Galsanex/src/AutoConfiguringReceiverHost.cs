/*
 * Wraps another receiver host and passes every member straight through to it, except receiver
 * detection. After the wrapped host detects a receiver, the first configuration optimizer found
 * among the receiver container's configurations is asked whether the receiver is optimally
 * configured for capture. If it is not, a notification offers to auto-configure it or ignore the
 * message. Choosing auto-configure runs the optimizer behind a progress message and reports any
 * failure with an error toast. Problems during the check are only logged, so detection still
 * returns its receiver.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Galsanex.Properties;
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;

namespace Galsanex;

/// <summary>
/// Implementation of <see cref="IGnssReceiverHost"/> that intercepts device detection and automatically sets the 
/// receiver to an optimal configuration for capturing data, if the application supplies such a receiver configuration.
/// </summary>
public sealed class AutoConfiguringReceiverHost : IGnssReceiverHost, IAsyncDisposable
{
	/// <summary>
	/// Inner host that receives every forwarded call, event subscription and disposal.
	/// </summary>
	private readonly IGnssReceiverHost _receiverHost;
	private readonly ILogger _logger;
	private readonly ILoggerFactory _loggerFactory;

	/// <summary>
	/// Initializes a new instance of the <see cref="AutoConfiguringReceiverHost"/> class.
	/// </summary>
	/// <param name="receiverHost">The underlying receiver host implementation.</param>
	/// <param name="logger">The logger instance to use.</param>
	public AutoConfiguringReceiverHost(IGnssReceiverHost receiverHost, ILogger<AutoConfiguringReceiverHost> logger,
		ILoggerFactory loggerFactory)
	{
		_receiverHost = receiverHost ?? throw new ArgumentNullException(nameof(receiverHost));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
	}

	/// <inheritdoc/>
	public IGnssReceiver? Current => _receiverHost.Current;

	/// <inheritdoc/>
	public IReadOnlyList<GnssReceiverRegistration> RegisteredReceivers => _receiverHost.RegisteredReceivers;

	/// <inheritdoc/>
	public event EventHandler CurrentGnssDeviceChanged
	{
		// Handlers are attached to the wrapped host itself, so this class adds no event logic of
		// its own.
		add => _receiverHost.CurrentGnssDeviceChanged += value;
		remove => _receiverHost.CurrentGnssDeviceChanged -= value;
	}

	/// <inheritdoc/>
	public event EventHandler<GnssDeviceErrorEventArgs> ReceiverError
	{
		add => _receiverHost.ReceiverError += value;
		remove => _receiverHost.ReceiverError -= value;
	}

	/// <inheritdoc />
	public Task<bool> Connect<T>(IGnssDataProvider provider) where T : IGnssReceiver =>
		_receiverHost.Connect<T>(provider);

	/// <inheritdoc />
	public async Task<IGnssReceiver?> DetectReceiverType(IGnssDataProvider provider, bool leaveEnabled = false,
		string? receiverTypeHint = null, CancellationToken? cancellationToken = null)
	{
		// A null hint shows up here as empty quotes, before the fallback below replaces it.
		_logger.LogInformation($"Receiver detection requested for hint \"{receiverTypeHint}\"");

		// use the data provider to determine the port name, if the hint is null
		receiverTypeHint ??= provider.ToString();

		// Logs the hint actually passed down, which is the provider's string form when the caller
		// gave none.
		_logger.LogInformation($"Connection will use receiver hint \"{receiverTypeHint}\" for detection");

		// leaveEnabled and the cancellation token pass through unchanged; the optimization check
		// below does not observe the token.
		var receiver = await _receiverHost.DetectReceiverType(provider, leaveEnabled, receiverTypeHint,
			cancellationToken);
		// A null result means nothing was detected, so there is nothing to check and null is
		// returned as is.
		if (receiver != null)
			await CheckForOptimalConfiguration(receiver);

		return receiver;
	}

	private async Task CheckForOptimalConfiguration(IGnssReceiver receiver)
	{
		try
		{
			// Only the first optimizer is used; when the container has none, nothing is checked or
			// shown.
			var configurationOptimizer = receiver.Container.AllConfigurations
				.OfType<IReceiverConfigurationOptimizer>().FirstOrDefault();
			if (configurationOptimizer != null)
			{
				_logger.LogInformation($"Checking configuration for detected receiver");

				if (!await configurationOptimizer.IsOptimallyConfigured(receiver))
				{
					_logger.LogInformation($"The receiver is not optimally configured for data capture");
					// The choice the user makes is discarded, and the task returned by
					// DetectReceiverType finishes only after this awaited call completes.
					_ = await UserNotification.ShowNormal(
						string.Format(CultureInfo.CurrentCulture,
							StringResources.NonOptimalReceiverCaptureConfigurationMessageFormat,
							receiver.ReceiverName),
						string.Empty,
						NotificationAction.ForAction(
							ConfigureAggressively,
							StringResources.AutoConfigure,
							autoDismiss: true),
						NotificationAction.NoOp(StringResources.Ignore));
				}

				// Local function handed to the auto-configure action; it captures the optimizer
				// and receiver and may run outside the outer try, so it catches its own failures,
				// logging them and showing a toast.
				async Task ConfigureAggressively()
				{
					try
					{
						_logger.LogInformation($"Optimally configuring the receiver for data capture");

						// The await using disposes the progress message as the try block is left,
						// including when ConfigureOptimally throws, before the catch shows the
						// error toast.
						await using var progressDisplay = await ProgressMessage.ShowAsync(StringResources.AutoConfigReceiver_ConfiguringDevice);
						await configurationOptimizer.ConfigureOptimally(receiver);
					}
					catch (Exception e)
					{
						_logger.LogError(e, "Failed to optimally configure the receiver for data capture");

						_ = await ToastNotification.ShowError(StringResources.AutoConfigReceiver_FailedToConfigureReceiver);
					}
				}
			}
		}
		catch (Exception e)
		{
			// Any exception from finding the optimizer, checking the receiver or showing the
			// notification ends here as a warning, so detection is not failed by it.
			_logger.LogWarning(e, "Failed to determine if the receiver is optimally configured for data capture");
		}
	}

	/// <summary>
	/// Releases the resources used by the underlying implementation.
	/// </summary>
	/// <returns>A task that represents the asynchronous dispose operation.</returns>
	public ValueTask DisposeAsync() => _receiverHost.DisposeAsync();

	/// <inheritdoc/>
	public IList<DetectionResult> GetDetectionResults(IGnssDataProvider dataProvider) =>
		_receiverHost.GetDetectionResults(dataProvider);

	/// <inheritdoc/>
	public void RegisterReceiver<T>(string? deviceNameHintRegex = null) where T : GnssReceiver =>
		_receiverHost.RegisterReceiver<T>(deviceNameHintRegex);

	/// <inheritdoc/>
	public void RegisterReceiver<T>(bool appendToEnd, string? deviceNameHintRegex = null) where T : GnssReceiver =>
		_receiverHost.RegisterReceiver<T>(appendToEnd, deviceNameHintRegex);

	/// <inheritdoc/>
	public void UpdateDataProvider(IGnssDataProvider dataProvider) => _receiverHost.UpdateDataProvider(dataProvider);
}
