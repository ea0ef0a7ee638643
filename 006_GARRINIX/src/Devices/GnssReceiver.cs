/*
 * Abstract base for a GNSS receiver. It attaches to an IGnssDataProvider, checks during Detect
 * whether its receiver's data is present, sends text or hex-written binary commands and matches
 * their replies through a ReceiverCommandList, and hands the remaining raw bytes to an NMEA
 * processor whose events it re-raises or forwards. Incoming data flows from the provider's
 * DataReceived to WhenDataReceived, which updates the detection counters. It then goes to the
 * subclass's OnPreviewDataReceived, then to the command list, and whatever no command claims goes
 * to the NMEA processor. Assigning DataProvider moves the provider subscriptions and refreshes
 * IsConnected. The detection fields are plain instance state that Detect sets up and resets in its
 * finally block.
 */
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using LorroMex;
using GARRINIX.Devices.Configurations;
using GARRINIX.Ntrip;
using GARRINIX.Positioning;
using GARRINIX.Devices.Commands;
using LorroMex.IO;
using GARRINIX.Nmea;
using LorroMex.Logging;

namespace GARRINIX.Devices
{
    /// <summary>
    /// Subclasses supply ReceiverName and the three detection hooks. The OnDetectionStart,
    /// OnDetectionCompleted and OnPreviewDataReceived hooks decide how a particular receiver is
    /// probed, recognised and given first look at raw data.
    /// </summary>
    public abstract class GnssReceiver : IGnssReceiver, INmeaGnssDevice, IGnssDevice, IGnssPositionProcessor,
                                         INmeaProcessor, IAsyncDisposable, IConfigurationManager, INtripDevice,
                                         IDisposable
    {
        /// <summary>
        /// Holds every configuration group. It is reached through the explicit
        /// IConfigurationManager.Container, the configuration accessors and Save.
        /// </summary>
        private readonly ConfigurationContainer _configurations;
        /// <summary>
        /// Backing field that is written only through the DataProvider setter, so the provider
        /// subscriptions always follow the current value.
        /// </summary>
        private IGnssDataProvider _dataProvider;
        /// <summary>
        /// Non-null only while Detect runs. It is completed by SignalDetectionResponseReceived, by
        /// the provider being disabled, or by the error limit being exceeded, and
        /// WaitForDataDetection awaits it.
        /// </summary>
        private TaskCompletionSource<bool> _detectionDataCompletion;
        /// <summary>
        /// Backing field for IsConnected; it changes only through UpdateIsConnected.
        /// </summary>
        private bool _isConnected;

        /// <summary>
        /// Get the name of the receiver
        /// </summary>
        public abstract string ReceiverName { get; }

        /// <summary>
        /// Called when <see cref="Detect"/> has completed (successfully or otherwise).
        /// 
        /// Note: This is always called but will be not be called until a <see cref="Detect"/> call has timed out.
        /// This ensures behaviors requiring a timeout approach will be called since a simple data received signal
        /// can lead to false positives.
        /// </summary>
        protected abstract Task<bool> OnDetectionCompleted();

        /// <summary>
        /// Called when <see cref="Detect"/> is initially called by a device and detection of the receiver's data is
        /// ready to begin.
        /// </summary>
        /// <param name="dataProvider">The data provider which has just been enabled for detection</param>
        protected abstract Task OnDetectionStart(IGnssDataProvider dataProvider);

        /// <summary>
        /// Called when a raw data response is received from the GNSS provider
        /// </summary>
        /// <param name="e">Event arguments containing the raw receiver response</param>
        /// <returns>True when handled and should not be passed to the default processing logic</returns>
        protected abstract bool OnPreviewDataReceived(GnssDataReceivedEventArgs e);

        /// <summary>
        /// The logger is stored first because the command list, configuration container, default
        /// NMEA processor and NTRIP controller built below all receive it.
        /// </summary>
        protected GnssReceiver(ILogger logger,
                               INmeaProcessor nmeaProcessor = null,
                               ISocketProvider socketProvider = null)
        {
            Logger = logger;
            // Passing OnCommandCompleted lets the command list report each finished command to
            // subclass overrides.
            CommandList = new ReceiverCommandList(logger, OnCommandCompleted);
            // Four provider errors are allowed during detection. DetectionTimeout is in
            // milliseconds because it feeds CancellationTokenSource(int).
            MaxDetectionErrorCount = 4;
            DetectionTimeout = 1250;
            _configurations = new ConfigurationContainer(logger);
            // An injected processor is used as given. The four handlers attached here are detached
            // again in Dispose and DisposeAsync.
            NmeaProcessor = nmeaProcessor ?? new NmeaProcessor(logger);
            NmeaProcessor.Error += OnNmeaProcessorError;
            NmeaProcessor.NmeaParseFailed += OnNmeaParseFailed;
            NmeaProcessor.GnssPositionReceived += OnNmeaProcessorPositionReceived;
            NmeaProcessor.NmeaReceived += OnNmeaDataReceived;
            // The controller is given this receiver itself, so the controller can reach the
            // receiver while streaming corrections.
            NtripController = new NtripController(this, DataProvider, socketProvider, logger);
            NtripController.Disconnected += OnNtripControllerDisconnected;
        }

        public NtripController NtripController { get; }

        /// <summary>
        /// NTRIP counts as supported only when the controller has a start configuration.
        /// </summary>
        public bool SupportsNtrip => NtripController.StartNtripConfiguration != null;

        /// <summary>
        /// Get whether the receiver has been detected successfully
        /// </summary>
        public bool DetectionSuccessful { get; protected set; }

        /// <summary>
        /// Timeout to wait for the detection of a receiver
        /// </summary>
        public int DetectionTimeout { get; set; }

        /// <summary>
        /// List of commands handlers awaiting reception
        /// </summary>
        protected ReceiverCommandList CommandList { get; }

        /// <summary>
        /// Count of the data received while detection is in progress
        /// </summary>
        protected uint DetectionDataReceived { get; private set; }

        /// <summary>
        /// Count of provider errors
        /// </summary>
        protected int ErrorCount { get; private set; }

        /// <summary>
        /// Get whether the receiver is in the process of being detected on the data provider
        /// </summary>
        protected bool IsDetecting { get; private set; }

        /// <summary>
        /// Get the maximum number of consecutive errors before ceasing detection.
        /// 
        /// Default is 4
        /// </summary>
        protected int MaxDetectionErrorCount { get; set; }

        /// <summary>
        /// The number of save commands sent to the receiver (Not persisting after a reboot).
        /// </summary>
        protected int SaveCommandsSent { get; private set; }

        /// <summary>
        /// Get the total number of bytes received while detection is in progress
        /// </summary>
        protected uint TotalDetectionDataReceived { get; private set; }

        /// <summary>
        /// An option hint provided by a recorder to detect the receiver
        /// </summary>
        internal string DetectionHint { get; set; }

        /// <summary>
        /// Get the model of the external receiver (eg. Atlas-L1p), if applicable.
        /// </summary>
        /// <remarks>
        /// If the receiver model is not specified, it will return a <c>string.Empty</c>.
        /// </remarks>
        public virtual string ReceiverModel => string.Empty;

        /// <summary>
        /// Asynchronously performs application-defined tasks associated with freeing, releasing, or resetting
        /// unmanaged resources.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // The managed teardown runs asynchronously first. Dispose(false) then repeats only the
            // part of Dispose that is not guarded by disposing, the NTRIP unsubscribe.
            await DisposeAsync(true).ConfigureAwait(false);
            Dispose(false);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Setting DataProvider to null at the end goes through the setter. OnDataProviderChanged
        /// therefore detaches all three provider handlers, including IsEnabledChanged, and
        /// IsConnected drops to false, which can raise IsConnectedChanged during disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            NtripController.Disconnected -= OnNtripControllerDisconnected;
            if (disposing)
            {
                NmeaProcessor.Error -= OnNmeaProcessorError;
                NmeaProcessor.NmeaParseFailed -= OnNmeaParseFailed;
                NmeaProcessor.GnssPositionReceived -= OnNmeaProcessorPositionReceived;
                NmeaProcessor.NmeaReceived -= OnNmeaDataReceived;
                
                if (DataProvider != null)
                {
                    DataProvider.DataReceived -= WhenDataReceived;
                    DataProvider.Error -= WhenErrorReceived;
                    DataProvider.Dispose();
                    DataProvider = null;
                }
            }
        }

        /// <summary>
        /// Only unexpected disconnects are reported. A deliberate disconnect produces neither an
        /// Error event nor a user notification.
        /// </summary>
        private void OnNtripControllerDisconnected(object sender, NtripStreamDisconnectedEventArgs ntripStreamDisconnectedEventArgs)
        {
            if (ntripStreamDisconnectedEventArgs.Unexpected)
            {
                Logger.Warn("Receiver lost NTRIP connection unexpectedly");
                RaiseError(new GnssDeviceErrorEventArgs(new Exception(Properties.Resources.LostNtripConnectionError), false));
                NotificationHelper.SendUser(this,
                    new NotificationArgs(
                        Properties.Resources.LostNtripConnectionError,
                        Properties.Resources.NTRIPConnection,
                        Severity.Warning,
                        NotificationActionGroup.NtripConfiguration)
                );
            }
        }

        public INmeaProcessor NmeaProcessor { get; }

        /// <summary>
        /// Get the provider of raw GNSS data
        /// </summary>
        public IGnssDataProvider DataProvider
        {
            get => _dataProvider;
            set
            {
                // An equal assignment is ignored, so assigning the same provider twice cannot
                // attach its handlers twice.
                if (_dataProvider != value)
                {
                    var oldValue = _dataProvider;
                    _dataProvider = value;
                    // The old and new values are both passed so the handlers can be moved from one
                    // provider to the other.
                    OnDataProviderChanged(oldValue, value);
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="IsConnected"/> property changes
        /// </summary>
        public event EventHandler IsConnectedChanged;

        /// <summary>
        /// Get whether the receiver is connected via its <see cref="DataProvider"/>
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                // IsConnectedChanged fires only on an actual transition, never for a repeated
                // value.
                if (_isConnected == value)
                {
                    return;
                }

                _isConnected = value;
                IsConnectedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        #region Configuration

        /// <summary>
        /// Implemented explicitly, so the container is visible only through the
        /// IConfigurationManager interface.
        /// </summary>
        ConfigurationContainer IConfigurationManager.Container => _configurations;

        /// <summary>
        /// Get the configuration group of commands/logic to be run to configure the receiver
        /// </summary>
        /// <remarks>
        /// The default configuration is -1 and is used via the parameterless <see cref="IReceiver.Save()"/>
        /// </remarks>
        public ConfigurationGroup Configurations => _configurations.Configurations;

        public ConfigurationGroup GetConfigurationGroup(int key) => _configurations.GetConfigurationGroup(key);

        public int TotalConfigurations => _configurations.TotalConfigurations;

        #endregion

        #region ILogger

        public ILogger Logger { get; }

        #endregion

        #region IReceiver

        /// <summary>
        /// Waits for the detection completion source under a token linked to the caller's token and
        /// a DetectionTimeout-millisecond timer. Cancellation from either source arrives in the
        /// catch below as OperationCanceledException. Only the caller's cancellation leaves this
        /// method as an exception; when the timer alone expires, the method returns normally on
        /// every branch. Detect then relies on OnDetectionCompleted to judge the outcome.
        /// </summary>
        async Task WaitForDataDetection(CancellationToken cancellationToken)
        {
            try
            {
                using (var timeoutTokenSource = new CancellationTokenSource(DetectionTimeout))
                using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,
                    timeoutTokenSource.Token))
                    await _detectionDataCompletion.Task.WithCancellation(linkedTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Tells the two cancellation sources apart: if the caller cancelled, the exception
                // is rethrown here, and anything past this line is the timer expiring.
                cancellationToken.ThrowIfCancellationRequested();
                // Receiving a timeout does not mean the receiver wasn't detected.
                // It may just have been flooded with data and/or mid-broadcast when detection began
                if (DetectionDataReceived == 0 ||
                    (DetectionDataReceived > 0 && ErrorCount < MaxDetectionErrorCount))
                {
                    using (var finalizerTokenSource = new CancellationTokenSource(DetectionTimeout / 2))
                    using (CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,
                        finalizerTokenSource.Token))
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Runs one detection attempt on the given provider and returns a DetectionResult. The
        /// attempt uses the completion source, the counters and IsDetecting as shared state. The
        /// subclass's OnDetectionCompleted has the final word on success in every case, including
        /// when Enable or OnDetectionStart throws.
        /// </summary>
        public virtual async Task<DetectionResult> Detect(IGnssDataProvider dataProvider,
                                                          CancellationToken? cancellationToken = default)
        {
            // A provider left over from an earlier run is detached first. UnsubscribeDataProvider
            // also clears DataProvider and TotalDetectionDataReceived.
            if (DataProvider != null)
            {
                Logger.Warn("Data provider was not previously unsubscribed before detection");
                UnsubscribeDataProvider(DataProvider);
            }

            // Subscribing through the setter before the provider is enabled means no data produced
            // while it enables is missed.
            DataProvider = dataProvider;

            bool dataProviderEnabled = false;
            DetectionSuccessful = false;
            Logger.DebugFormatted("Detecting {0} receiver data", ReceiverName);
            // A new completion source is made for each attempt, so a signal from an earlier
            // attempt cannot end this one.
            _detectionDataCompletion = new TaskCompletionSource<bool>();
            IsDetecting = true;
            // Only ErrorCount is reset here. DetectionDataReceived is cleared in the finally block
            // at the end of each attempt.
            ErrorCount = 0;
            DetectionResult? result = default;

            try
            {
                // The provider is enabled only if it was off. dataProviderEnabled records that
                // this call turned it on, so the failure path disables only what it enabled
                // itself.
                if (!dataProvider.IsEnabled)
                {
                    Logger.Info("Enabling data provider for detection");
                    await dataProvider.Enable(cancellationToken).ConfigureAwait(false);
                    // The token is nullable, so this check is skipped when the caller passed none.
                    cancellationToken?.ThrowIfCancellationRequested();
                    dataProviderEnabled = true;
                }

                // The subclass begins probing here; the provider is already subscribed and
                // enabled.
                await OnDetectionStart(dataProvider).ConfigureAwait(false);

                try
                {
                    // CancellationToken.None stands in when the caller gave no token.
                    await WaitForDataDetection(cancellationToken ?? CancellationToken.None);
                }
                catch (OperationCanceledException)
                {
                    // Reached when the caller's token is cancelled while waiting. The result is
                    // Invalid if any data events arrived and NoData otherwise.
                    Logger.DebugFormatted("No receiver data detected on {0}", ReceiverName);
                    UnsubscribeDataProvider(dataProvider);
                    OnDetectionTimeout();
                    result = DetectionDataReceived > 0 ? DetectionResult.Invalid : DetectionResult.NoData;
                    DetectionSuccessful = false;
                }
            }
            finally
            {
                // Runs on every path, including exceptions from Enable or OnDetectionStart. In
                // that case the exception continues after this block once the state has been
                // reset.
                var detectionSuccessful = await OnDetectionCompleted().ConfigureAwait(false);

                if (detectionSuccessful)
                {
                    DetectionSuccessful = true;
                    // Re-assigning resubscribes if the provider was detached during the wait, for
                    // example by the error limit. If it is still current, the setter does nothing.
                    DataProvider = dataProvider;
                    result = OnDetectionSuccessful();
                }
                else
                {
                    DetectionSuccessful = false;
                    UnsubscribeDataProvider(dataProvider);
                    OnDetectionFailed();

                    // A result set by the cancellation branch is kept unless the error limit was
                    // reached. For example, with result still null, 0 errors and 3 data events the
                    // result is Error; with 4 errors it is TooManyErrors even if the branch chose
                    // Invalid; with 0 errors and 0 data it becomes NoData.
                    if (result == null || ErrorCount >= MaxDetectionErrorCount)
                    {
                        result = ErrorCount >= MaxDetectionErrorCount
                            ? DetectionResult.TooManyErrors
                            : DetectionResult.Error;

                        // If there's no response (i.e. device doesn't exist or is on a wrong port) return NoData which
                        // doesn't raise an Error.
                        if (ErrorCount == 0 && DetectionDataReceived == 0)
                        {
                            result = DetectionResult.NoData;
                        }
                    }

                    if (dataProviderEnabled)
                    {
                        // Returns the provider to the disabled state it was in before Detect
                        // enabled it.
                        await dataProvider.Disable().ConfigureAwait(false);
                    }

                    // Usually already null after UnsubscribeDataProvider just above, in which case
                    // the setter ignores it.
                    DataProvider = null;
                }

                // Clears the detection state so later data and errors are no longer counted as
                // detection traffic, and IsConnected is recomputed for whichever provider remains.
                IsDetecting = false;
                _detectionDataCompletion = null;
                ErrorCount = 0;
                DetectionDataReceived = 0;
                UpdateIsConnected();
            }

            // Both branches of the finally block leave result set, so Value has something to read
            // whenever no exception is propagating.
            return result.Value;
        }

        public virtual async Task<DeviceCommandResult> SendCommand(ReceiverCommand command)
        {
            // The handler is registered and the command sent before it is returned. Awaiting it
            // waits for the reply, the timeout, or the failure recorded by InnerSendCommand, and
            // the using block releases it afterwards.
            using var handler = await InnerSendCommand(false, command).ConfigureAwait(false);
            await handler;
            return handler.Result;
        }

        /// <summary>
        /// Get the statistics of the receiver's data processing
        /// </summary>
        public ReceiverUpdateRates EstimatedUpdateRate => NmeaProcessor.EstimatedUpdateRate;
        public BatteryInfo? LastBatteryInfo => NmeaProcessor.LastBatteryInfo;
        public TimeSpan LastReceiveTime => NmeaProcessor.LastReceiveTime;

        /// <summary>
        /// Raised through RaiseCommandTimeout for commands that time out and are not marked
        /// FailSilently.
        /// </summary>
        public event EventHandler<ReceiverCommand> CommandTimeout;

        /// <summary>
        /// Asynchronously send the command to the receiver.
        /// </summary>
        public virtual async Task SendCommand(string command)
        {
            // Without an enabled provider the call does nothing and reports nothing.
            if (DataProvider?.IsEnabled == true)
            {
                var usableCommand = command.Trim();

                #region Convert string format into binary

                // Rewrites brace notation into bracket notation. For example, "{0x31, 0x6C, 0x68}"
                // loses its braces and the "0x" prefixes, its ", " separators become "-", and the
                // result is "[31-6C-68]". Other separators, such as "0x31,0x6C", stay as "31,6C"
                // and later fail to parse.
                if (usableCommand.StartsWith("{") && usableCommand.EndsWith("}") && usableCommand.Contains("0x"))
                {
                    usableCommand = "[" + usableCommand.TrimStart('{')
                                                       .TrimEnd('}')
                                                       .Trim()
                                                       .Replace("0x", string.Empty)
                                                       .Replace(", ", "-") + "]";
                }

                #endregion

                // Bracketed input is parsed as hex bytes split on "-". "[31-6C-68]" becomes the
                // bytes 0x31, 0x6C and 0x68, and each part must fit a byte, from 00 to FF.
                if (usableCommand.StartsWith("[") && usableCommand.EndsWith("]"))
                {
                    try
                    {
                        #region Binary as [31-6C-68] hex format

                        var binary = new System.Collections.Generic.List<byte>();
                        var parts = usableCommand.TrimStart('[').TrimEnd(']').Split('-');

                        foreach (var part in parts)
                        {
                            // Throws on any part that is not hex or is out of range, such as
                            // "100". Empty brackets yield a single empty part, which also throws,
                            // so all of these cases take the text fallback below.
                            binary.Add(byte.Parse(part,
                                System.Globalization.NumberStyles.HexNumber));
                        }

                        #endregion

                        await DataProvider.SendCommand(binary.ToArray()).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Logger.WarnFormatted("Failed to send {0} as binary data", command);
                        Logger.Warn(e.Message, e);
                        // Sends the original command string, untrimmed, as text. The same fallback
                        // follows if the binary send itself throws, because that call is inside
                        // the same try block.
                        await DataProvider.SendCommand(command).ConfigureAwait(false);
                    }
                }
                else
                {
                    await DataProvider.SendCommand(command).ConfigureAwait(false);
                }
            }
        }
        #endregion

        #region ISettingStore

        /// <summary>
        /// Asynchronously persist all configurations of the receiver to a storage location.
        /// </summary>
        public virtual Task Save(ISettingStore storage)
        {
            // Storage is synchronous; the returned task is already complete.
            _configurations.Save(storage);
            return Task.CompletedTask;
        }

        #endregion

        #region GnssReceiver

        #region IGnssDataProvider

        /// <summary>
        /// Raised only through RaiseBaudRateChanged.
        /// </summary>
        public event EventHandler<int> BaudRateChanged;

        /// <summary>
        /// Called prior to save
        /// </summary>
        public virtual void OnPreviewSave() => SaveCommandsSent = 0;

        #endregion

        #region INmeaProcessor

        /// <summary>
        /// Raised for every sentence reported by the NMEA processor's NmeaReceived event, and
        /// through the RaiseDataProcessed helpers.
        /// </summary>
        public event EventHandler<GnssProcessedDataEventArgs> DataProcessed;

        #endregion

        #region IDetectionSetting

        public ReceiverConfiguration GetConfiguration(int key) => _configurations.GetConfiguration(key);
        #endregion

        #region IGnssPositionProcessor

        /// <summary>
        /// Raised for NMEA processor errors, for provider errors outside an exceeded detection
        /// limit, and for unexpected NTRIP loss.
        /// </summary>
        public event EventHandler<GnssDeviceErrorEventArgs> Error;
        public event EventHandler<GnssFixQualityChangedEventArgs> GnssFixQualityChanged
        {
            // Handlers attach directly to the NmeaProcessor, so the receiver plays no part in
            // raising this event; the other forwarded events below work the same way.
            add => NmeaProcessor.GnssFixQualityChanged += value;
            remove => NmeaProcessor.GnssFixQualityChanged -= value;
        }

        /// <summary>
        /// Unlike the forwarded events, this one is raised by the receiver after
        /// OnNmeaProcessorPositionReceived fills in the provider name and source type.
        /// </summary>
        public event EventHandler<GnssPositionReceivedEventArgs> GnssPositionReceived;
        public event EventHandler<GnssPositionStatusChangedEventArgs> GnssPositionStatusChanged
        {
            add => NmeaProcessor.GnssPositionStatusChanged += value;
            remove => NmeaProcessor.GnssPositionStatusChanged -= value;
        }

        public event EventHandler<GnssSatelliteInfoReceivedEventArgs> GnssSatelliteInfoReceived
        {
            add => NmeaProcessor.GnssSatelliteInfoReceived += value;
            remove => NmeaProcessor.GnssSatelliteInfoReceived -= value;
        }

        /// <summary>
        /// Goes straight to the processor, skipping the preview hook and command reply matching.
        /// </summary>
        public void ProcessRawNmeaData(GnssDataReceivedEventArgs e) => NmeaProcessor.ProcessRawNmeaData(e);

        #endregion

        #region INmeaProcessor

        public event EventHandler<NmeaGgaStringEventArgs> GgaReceived
        {
            add => NmeaProcessor.GgaReceived += value;
            remove => NmeaProcessor.GgaReceived -= value;
        }

        public event EventHandler<NmeaEventArgs> NmeaChecksumFailed
        {
            add => NmeaProcessor.NmeaChecksumFailed += value;
            remove => NmeaProcessor.NmeaChecksumFailed -= value;
        }

        /// <summary>
        /// Re-raised from the processor's own event through RaiseNmeaParseFailed, which subclasses
        /// can override.
        /// </summary>
        public event EventHandler<NmeaEventArgs> NmeaParseFailed;

        public event EventHandler<AtlasDiagnosticInfoRecievedEventArgs> AtlasDiagnosticInfoReceived
        {
            add => NmeaProcessor.AtlasDiagnosticInfoReceived += value;
            remove => NmeaProcessor.AtlasDiagnosticInfoReceived -= value;
        }

        public event EventHandler<BatteryInfoReceivedEventArgs> BatteryInfoReceived
        {
            add => NmeaProcessor.BatteryInfoReceived += value;
            remove => NmeaProcessor.BatteryInfoReceived -= value;
        }

        public event EventHandler<NmeaEventArgs> NmeaReceived
        {
            add => NmeaProcessor.NmeaReceived += value;
            remove => NmeaProcessor.NmeaReceived -= value;
        }

        #endregion

        #region IGnssPositionProcessor

        public FixQuality FixQuality => NmeaProcessor.FixQuality;

        public FixType FixType => NmeaProcessor.FixType;

        public GnssPosition Position => NmeaProcessor.Position;

        public GnssPositionStatus Status => NmeaProcessor.Status;

        #endregion

        #region IGnssPositionStatus

        /// <summary>
        /// Get information about satellite(s) being received
        /// </summary>
        public GnssSatelliteInfo SatelliteInfo => NmeaProcessor.SatelliteInfo;

        #endregion

        #endregion

        #region IInputDevice

        /// <summary>
        /// Get whether the underlying <see cref="DataProvider"/> is enabled
        /// </summary>
        public bool IsEnabled => DataProvider?.IsEnabled ?? false;

        /// <summary>
        /// Without a provider this does nothing. Any cleanup depends on the provider raising
        /// IsEnabledChanged, which triggers OnDataProviderEnabledChange.
        /// </summary>
        public virtual async Task Disable()
        {
            if (DataProvider == null) return;
            await DataProvider.Disable().ConfigureAwait(false);
        }

        public virtual async Task Enable(CancellationToken? cancellationToken = default)
        {
            // Both early returns leave the provider state unchanged and only log.
            if (DataProvider == null)
            {
                Logger.Debug("GNSS receiver does not have a data provider to enable");
                return;
            }

            if (DataProvider.IsEnabled)
            {
                Logger.Warn("GNSS receiver was enabled previously");
                return;
            }

            await DataProvider.Enable(cancellationToken).ConfigureAwait(false);
        }

        #endregion

        #region IDetectionSetting

        public bool HasConfiguration(int key) => _configurations.HasConfiguration(key);

        /// <summary>
        /// Same path as SendCommand(ReceiverCommand), but marks the send as a configuration command
        /// for OnSend and discards the reply result.
        /// </summary>
        public async Task SendConfigurationCommand(ReceiverCommand command)
        {
            using var completion = await InnerSendCommand(true, command).ConfigureAwait(false);
            await completion;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Starts the command's timer before registering its handler with insert set to false. The
        /// resulting handler is not returned.
        /// </summary>
        public void SetupCommandHandler(ReceiverCommand command)
        {
            command.StartTimer();
            SetupCommandHandler(command, out _, insert: false);
        }

        /// <summary>
        /// Asynchronously performs application-defined tasks associated with freeing, releasing, or resetting
        /// unmanaged resources.
        /// </summary>
        /// <remarks>
        /// On disposing, <see cref="IGnssDataProvider.DataReceived"/> handler will be removed.
        /// </remarks>
        protected virtual async ValueTask DisposeAsync(bool disposing)
        {
            // Mirrors Dispose(bool), but detaches IsEnabledChanged explicitly and disposes the
            // provider asynchronously.
            NtripController.Disconnected -= OnNtripControllerDisconnected;
            if (disposing)
            {
                NmeaProcessor.Error -= OnNmeaProcessorError;
                NmeaProcessor.NmeaParseFailed -= OnNmeaParseFailed;
                NmeaProcessor.GnssPositionReceived -= OnNmeaProcessorPositionReceived;
                NmeaProcessor.NmeaReceived -= OnNmeaDataReceived;
                if (DataProvider != null)
                {
                    DataProvider.DataReceived -= WhenDataReceived;
                    DataProvider.Error -= WhenErrorReceived;
                    DataProvider.IsEnabledChanged -= WhenDataProviderEnabledChanges;
                    await DataProvider.DisposeAsync().ConfigureAwait(false);
                    DataProvider = null;
                }
            }
        }

        /// <summary>
        /// Extra reply time added to command timeouts on slow serial links. For example, at 4800
        /// baud while detecting with more than one data event received the offset is 12 s,
        /// otherwise 4 s. At 9600 baud outside detection it is 10 s, an unset or non-positive baud
        /// rate gives 500 ms, and faster links or non-serial providers get zero.
        /// </summary>
        protected virtual TimeSpan GetTimeoutOffset()
        {
            if (DataProvider is SerialPortGnssDataProvider serialPortProvider)
            {
                if (serialPortProvider.BaudRate <= 0)
                {
                    return TimeSpan.FromMilliseconds(500);
                }

                if (serialPortProvider.BaudRate <= 4800)
                {
                    if (IsDetecting)
                    {
                        return TotalDetectionDataReceived > 1 ? TimeSpan.FromSeconds(12) : TimeSpan.FromSeconds(4);
                    }

                    return TimeSpan.FromSeconds(25);
                }

                if (serialPortProvider.BaudRate <= 9600)
                {
                    if (IsDetecting)
                    {
                        return TotalDetectionDataReceived > 1 ? TimeSpan.FromSeconds(6) : TimeSpan.FromSeconds(2.5);
                    }

                    return TimeSpan.FromSeconds(10);
                }
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        /// Handle command reply data
        /// </summary>
        protected virtual void HandleReplyData(GnssDataReceivedEventArgs e)
        {
            // Command replies are matched first, and only data that no command handled reaches the
            // NMEA processor.
            if (IsDetecting)
            {
                Logger.DebugFormatted("Detecting receiver data '{0}'", e.AsciiData);
            }
            using var args = new ReceiverReplyArgs(e.Borrow(), Logger);
            // The command list may consume part of the data and leave the rest in args.BinaryData.
            if (!HandleReplyData(args))
            {
                // Only what no command claimed goes on: a reply read together with NMEA left the rest in args.
                if (args.BinaryData.Equals(e.Data))
                {
                    // Nothing was consumed, so the original event is passed on as it is.
                    NmeaProcessor.ProcessRawNmeaData(e);
                }
                else
                {
                    // The pool can return a larger buffer than asked for, so the remaining length
                    // is passed separately and only that many bytes count as data.
                    var rest = System.Buffers.MemoryPool<byte>.Shared.Rent(args.BinaryData.Length);
                    args.BinaryData.CopyTo(rest.Memory);
                    using var unclaimed = GnssDataReceivedEventArgs.Create(rest, args.BinaryData.Length, e.ReceiveTimeElapsed);
                    NmeaProcessor.ProcessRawNmeaData(unclaimed);
                }
            }
        }

        /// <summary>
        /// Raises when a command has completed (does not indicate success or failure)
        /// </summary>
        protected virtual void OnCommandCompleted(ReceiverCommand command, ReceiverReplyArgs args, DeviceCommandResult result)
        {

        }

        /// <summary>
        /// Moves the three handlers from the old provider to the new one. An override that skips
        /// the base call leaves the provider unsubscribed and IsConnected stale.
        /// </summary>
        protected virtual void OnDataProviderChanged(IGnssDataProvider previous, IGnssDataProvider value)
        {
            if (previous != null)
            {
                previous.DataReceived -= WhenDataReceived;
                previous.Error -= WhenErrorReceived;
                previous.IsEnabledChanged -= WhenDataProviderEnabledChanges;
            }

            if (value != null)
            {
                value.DataReceived += WhenDataReceived;
                value.Error += WhenErrorReceived;
                value.IsEnabledChanged += WhenDataProviderEnabledChanges;
            }

            UpdateIsConnected();
        }

        void UpdateIsConnected()
        {
            // Mirrors whether the current provider is enabled; it is false when there is no
            // provider.
            IsConnected = DataProvider?.IsEnabled ?? false;
        }

        protected virtual void OnDetectionFailed()
        {

        }

        /// <summary>
        /// Default verdict for a successful detection; overrides can return a different result.
        /// </summary>
        protected virtual DetectionResult OnDetectionSuccessful()
        {
            Logger.Debug($@"Receiver type ({GetType().Name}) detected successfully.");
            return DetectionResult.Success;
        }

        protected virtual void OnDetectionTimeout()
        {

        }

        protected virtual void RaiseBaudRateChanged(int rate) => BaudRateChanged?.Invoke(this, rate);

        protected virtual void RaiseCommandTimeout(ReceiverCommand command) => CommandTimeout?.Invoke(this, command);

        protected void RaiseDataProcessed(NmeaEventArgs e) => RaiseDataProcessed(new GnssProcessedDataEventArgs(e));

        protected virtual void RaiseDataProcessed(GnssProcessedDataEventArgs e) => DataProcessed?.Invoke(this, e);

        protected virtual void RaiseError(GnssDeviceErrorEventArgs e) => Error?.Invoke(this, e);

        protected virtual void RaiseGnssPositionReceived(GnssPositionReceivedEventArgs e)
            => GnssPositionReceived?.Invoke(this, e);

        /// <summary>
        /// Returns a Task so overrides can do asynchronous work; OnNmeaParseFailed awaits it.
        /// </summary>
        protected virtual Task RaiseNmeaParseFailed(NmeaEventArgs e)
        {
            NmeaParseFailed?.Invoke(this, e);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Subclasses call this when they recognise their receiver's reply, which ends the
        /// detection wait early. TrySetResult makes repeated calls harmless, and outside Detect the
        /// null check makes it a no-op.
        /// </summary>
        protected void SignalDetectionResponseReceived()
        {
            _detectionDataCompletion?.TrySetResult(true);
        }

        protected void UnsubscribeDataProvider(IGnssDataProvider dataProvider)
        {
            // A null provider is only logged; nothing is changed.
            if (dataProvider == null)
            {
                Logger.Warn("Data provider was null when attempting to unsubscribe");
                return;
            }
            dataProvider.DataReceived -= WhenDataReceived;
            dataProvider.Error -= WhenErrorReceived;
            dataProvider.IsEnabledChanged -= WhenDataProviderEnabledChanges;
            // DataProvider is cleared only when it is the provider being detached, so detaching
            // some other provider leaves the current one attached.
            if (DataProvider == dataProvider)
            {
                DataProvider = null;
            }

            // Resetting this counter moves GetTimeoutOffset back to its shorter first-contact
            // value for slow serial links.
            TotalDetectionDataReceived = 0;
        }

        #endregion

        #region Private Methods

        private void WhenDataProviderEnabledChanges(object sender, EventArgs e)
        {
            // Only a provider sender is handled; other senders are ignored.
            if (!(sender is IGnssDataProvider provider))
            {
                return;
            }

            OnDataProviderEnabledChange(provider.IsEnabled);
        }

        /// <summary>
        /// On enable, only IsConnected is refreshed, in the finally block. On disable, the NTRIP
        /// stream is dropped, pending commands are cleared, any detection wait is released, and an
        /// invalid position is published if there was a fix.
        /// </summary>
        protected virtual void OnDataProviderEnabledChange(bool enabled)
        {
            try
            {
                if (enabled)
                {
                    return;
                }

                if (NtripController.Connected)
                {
                    NtripController.Disconnect();
                }

                Logger.InfoFormatted("GNSS receiver data provider disabled with {0} pending commands", CommandList.PendingCount);
                CommandList.Clear();

                // Releases a waiting Detect at once instead of letting it run to its timeout, and
                // OnDetectionCompleted then judges the attempt.
                _detectionDataCompletion?.TrySetResult(true);
                TotalDetectionDataReceived = 0;

                // Reads the current DataProvider, which may not be the sender. The invalid
                // position is skipped while that provider is enabled.
                if (IsEnabled)
                {
                    return;
                }

                // Disconnected: raise an invalid position straight away so that subscribers
                // don't keep showing the last fix as current
                var position = Position;

                if (position == null)
                {
                    // Already invalid
                    return;
                }

                // Built from the last position with the fix marked unavailable and every accuracy
                // value set to null.
                var invalidatePosition = new GnssPosition(position)
                {
                    FixType = FixType.NotAvailable,
                    FixQuality = FixQuality.Invalid,
                    // Don't send 0,0 as they are valid latlngs in GIS.
                    // The last known coordinates are kept so subscribers still know where the last fix was,
                    // while the fix data marks it as out of date.
                    Accuracy = new GnssPositionAccuracy(null,
                        null,
                        null)
                    {
                        EstimatedHorizontalError = null
                    }
                };

                var eventArgs = invalidatePosition;
                // Goes through RaiseGnssPositionReceived directly, skipping the provider-name
                // stamping done for processor positions.
                RaiseGnssPositionReceived(new GnssPositionReceivedEventArgs(eventArgs));
            }
            finally
            {
                UpdateIsConnected();
            }
        }

        /// <summary>
        /// Counts one per event, not per byte, while detecting. A serial break state, or a failure
        /// to read it, adds an error. This path does not check the error limit, which only
        /// WhenErrorReceived does, but Detect's final check still counts these errors.
        /// </summary>
        internal void WhenDataReceived(object sender, GnssDataReceivedEventArgs e)
        {
            if (IsDetecting)
            {
                DetectionDataReceived++;
                TotalDetectionDataReceived++;

                // A serial break state while detecting counts as an error.
                if (DataProvider is SerialPortGnssDataProvider serialPortProvider)
                {
                    try
                    {
                        if (serialPortProvider.SerialPort.BreakState)
                        {
                            ErrorCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex.Message, ex);
                        ErrorCount++;
                    }
                }
            }

            // A true return from the subclass hook consumes the data, so neither command replies
            // nor NMEA processing see it.
            if (OnPreviewDataReceived(e)) return;

            HandleReplyData(e);
        }

        private bool HandleReplyData(ReceiverReplyArgs args)
        {
            // Handled is read after the command list has processed the reply.
            CommandList.HandleReply(args);
            return args.Handled;
        }
        
        /// <summary>
        /// Registers the reply handler before the command is sent, so a reply arriving while OnSend
        /// is still running finds it. Every failure is stored in the handler rather than thrown, so
        /// callers see it when they await.
        /// </summary>
        private async Task<CommandHandler> InnerSendCommand(bool isConfigurationCommand, ReceiverCommand command)
        {
            CommandHandler handler;

            if (!SetupCommandHandler(command, out handler)) return handler;
            
            try
            {
                Logger.DebugFormatted("OUT: {0}", command);

                // The handler is removed and the IOException thrown here is caught below and
                // recorded in the handler.
                if (DataProvider == null || !DataProvider.IsEnabled)
                {
                    Logger.Warn($@"Cannot send command {command} because GNSS provider is not enabled");
                    CommandList.RemoveHandler(handler);
                    throw new System.IO.IOException(String.Format(Properties.Resources.SerialPortClosedError, command));
                }

                // Incremented for every send that gets past the enabled check, before OnSend runs
                // and whether or not it succeeds; OnPreviewSave resets it.
                SaveCommandsSent++;
                await command.OnSend(this, isConfigurationCommand).ConfigureAwait(false);

                // A command with no reply completes at once. One with a reply and a positive
                // timeout gets a timer extended by GetTimeoutOffset. One with a reply and a zero
                // or negative timeout gets no timer here.
                if (!command.HasReply)
                {
                    handler.TryComplete();
                }
                else if (command.Timeout > TimeSpan.Zero)
                {
                    handler.EnableTimeout(GetTimeoutOffset());
                }
            }
            catch (Exception e)
            {
                handler.TrySetException(e);
            }

            return handler;
        }

        /// <summary>
        /// Turns every NMEA sentence into a DataProcessed event from this receiver.
        /// </summary>
        private void OnNmeaDataReceived(object sender, NmeaEventArgs e) => RaiseDataProcessed(new GnssProcessedDataEventArgs(e));

        private async void OnNmeaParseFailed(object sender, NmeaEventArgs e)
        {
            // The handler is async void so the Task-returning hook can be awaited from an event
            // callback.
            await RaiseNmeaParseFailed(e).ConfigureAwait(false);
        }

        private void OnNmeaProcessorError(object sender, GnssDeviceErrorEventArgs e) => RaiseError(e);

        private void OnNmeaProcessorPositionReceived(object sender, GnssPositionReceivedEventArgs e)
        {
            var position = e.Position;
            if (position != null)
            {
                /*
                 * Provide a default provider name only when none is set; receivers may set a more
                 * specific name themselves.
                 */
                position.PositionProviderName ??= (ReceiverName ?? GetType().Name);
                
                // An existing source type is kept; only an Unknown one is replaced.
                if (position.PositionSourceType == PositionSourceType.Unknown)
                {
                    position.PositionSourceType = PositionSourceType.ExternalGnssReceiver;
                }
            }
            RaiseGnssPositionReceived(e);

        }

        /// <summary>
        /// Register a handler awaiting the reply to the command
        /// </summary>
        /// <param name="command">The command to await</param>
        /// <param name="handler">The registered handler</param>
        /// <param name="insert">Whether the handler is inserted into the command list</param>
        /// <returns>True if the command was successfully queued, false if skipped</returns>
        private bool SetupCommandHandler(ReceiverCommand command, out CommandHandler handler, bool insert = true)
        {
            // The callback runs when the command times out, and it raises CommandTimeout unless
            // the command is marked FailSilently. The method returns true in every case.
            handler = CommandList.EnableHandler(command, insert, c =>
            {
                if (!c.FailSilently)
                {
                    RaiseCommandTimeout(c);
                }
            });
            return true;
        }

        private void WhenErrorReceived(object sender, GnssDeviceErrorEventArgs e)
        {
            // Counts every provider error, even outside detection; only Detect resets the count.
            ErrorCount++;

            // With the default limit of 4, errors one to four are raised normally. The fifth
            // during detection instead detaches the provider, marks detection failed and releases
            // the wait, and that fifth error is not raised.
            if (IsDetecting && ErrorCount > MaxDetectionErrorCount)
            {
                Logger.Warn("Exceeded maximum detection error count");
                UnsubscribeDataProvider(DataProvider);
                DetectionSuccessful = false;
                SignalDetectionResponseReceived();
                return;
            }

            RaiseError(e);
        }

        #endregion
    }
}
