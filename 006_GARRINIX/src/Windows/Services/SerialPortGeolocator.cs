/*
 * Finds a serial port that emits NMEA sentences, keeps one data provider open on it, and turns the
 * sentences into positions. StartListeningAsync runs InternalEnable, which reuses the current
 * provider or runs detection. Detection probes every candidate port in parallel through
 * DetectGnssPort and DetectNmeaData, trying each baud rate, and then enables the chosen provider
 * under a retry policy. Raw data goes from the provider to NmeaProcessor, whose position event
 * feeds both OnPositionChanged and any waiting GetPositionAsync. IsListening is recomputed from
 * the provider's IsEnabled whenever the provider is swapped, its enabled state changes, or start
 * or stop finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorroMex;
using LorroMex.IO.Ports;
using LorroMex.Logging;
using LorroMex.Windows.IO;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Polly;

namespace GARRINIX.Windows.Services
{
    public class SerialPortGeolocator : GeoLocatorBase, INmeaGeoLocator, IGeoLocator, IPortInfoGeoLocator
    {
        /// <summary>
        /// Holds the enable operation that is in flight, so a second StartListeningAsync call
        /// awaits it instead of starting another one.
        /// </summary>
        private Task _enablingTask;
        private GnssPosition _lastPosition;
        /// <summary>
        /// Shared by every per-port probe in one detection run. It times out after 60 s and is
        /// cancelled early when QuickDetect finds a port.
        /// </summary>
        private CancellationTokenSource _token;
        /// <summary>
        /// Pairs the active provider with the port it was created for. Change it only through the
        /// GnssDataProvider setter so event subscriptions stay in step.
        /// </summary>
        private (SerialPortGnssDataProvider provider, SerialPortInfo portInfo) _currentProvider;
        private readonly Polly.Retry.AsyncRetryPolicy _connectPolicy;

        public SerialPortGeolocator(ILogger logger) : this(logger, new NmeaProcessor(logger))
        {

        }

        public SerialPortGeolocator(ILogger logger, NmeaProcessor nmeaProcessor)
        {
            Logger = logger;
            NmeaProcessor = nmeaProcessor;
            NmeaProcessor.GnssPositionReceived += OnPositionChanged;
            // Retries Enable up to 3 times, so at most 4 attempts, on any exception except
            // OperationCanceledException. It waits 200, 400 and then 600 ms, because the delay is
            // 200 × retryCount.
            _connectPolicy = Policy.Handle<Exception>(e => !(e is OperationCanceledException))
                .WaitAndRetryAsync(3,
                    retryCount =>
                    {
                        logger.Info("Retrying serial port connection");
                        return TimeSpan.FromMilliseconds(200*retryCount);
                    });
        }

        public ILogger Logger { get; }
        public NmeaProcessor NmeaProcessor { get; }


        public IGnssDataProvider DataProvider => GnssDataProvider.provider;

        public (SerialPortGnssDataProvider provider, SerialPortInfo portInfo) GnssDataProvider
        {
            get => _currentProvider;
            protected set
            {
                var oldValue = _currentProvider;
                // The same provider and port pair returns before the try block, so subscriptions
                // are left alone and IsListening is not recomputed.
                if (ReferenceEquals(oldValue.provider, value.provider) && ReferenceEquals(oldValue.portInfo, value.portInfo))
                {
                    return;
                }
                try
                {
                    // Detaches the old provider's events first so a replaced port can no longer
                    // push data or state changes into this instance.
                    if (_currentProvider.provider != null)
                    {
                        _currentProvider.provider.DataReceived -= WhenGnssDataReceived;
                        _currentProvider.provider.Error -= WhenSerialErrorOccurs;
                        _currentProvider.provider.IsEnabledChanged -= WhenIsEnabledChanges;
                    }
                    _currentProvider = value;
                    // Clearing the provider leaves nothing subscribed, and the finally block still
                    // drops IsListening to false.
                    if (value.provider == null)
                    {
                        return;
                    }
                    value.provider.DataReceived += WhenGnssDataReceived;
                    _currentProvider.provider.Error += WhenSerialErrorOccurs;
                    _currentProvider.provider.IsEnabledChanged += WhenIsEnabledChanges;
                }
                finally
                {
                    // Runs after both the early return for a null provider and the normal path, so
                    // IsListening always matches the new provider.
                    UpdateIsListening();
                }
            }
        }

        private void WhenIsEnabledChanges(object sender, EventArgs e)
        {
            UpdateIsListening();
        }

        private void UpdateIsListening()
        {
            // A missing provider counts as not listening.
            IsListening = GnssDataProvider.provider?.IsEnabled ?? false;
        }

        private void WhenSerialErrorOccurs(object sender, GnssDeviceErrorEventArgs e)
        {
            // Serial errors are only logged. They change no state and are not rethrown.
            Logger.Debug($"GNSS Serial port error: {e.Exception.Message}", e.Exception);
        }

        private void WhenGnssDataReceived(object sender, GnssDataReceivedEventArgs e)
        {
            // Raw text is handed on to NmeaProcessor, and its GnssPositionReceived event,
            // subscribed in the constructor, produces the positions.
            NmeaProcessor.ProcessRawNmeaData(e);
        }

        /// <summary>
        /// When set, detection probes only this port, and ProviderName prefers its display name.
        /// </summary>
        public SerialPortInfo PortInfo { get; set; }
        /// <summary>
        /// Stops detection at the first port that yields NMEA and adopts the probe's open
        /// connection as the current provider.
        /// </summary>
        public bool QuickDetect { get; set; }

        public override async Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = null,
            CancellationToken? token = null)
        {
            // Starts the port on demand. StartListeningAsync logs failures instead of throwing, so
            // a failed start shows up later as a timeout.
            if (GnssDataProvider.provider == null || !GnssDataProvider.provider.IsEnabled)
            {
                await StartListeningAsync(TimeSpan.Zero, 0);
            }

            if (!timeout.HasValue)
            {
                timeout = TimeSpan.FromSeconds(1.5);
            }

            GnssPosition position = null;
            // A cached position younger than 1.5 s satisfies the wait loop at once.
            if (_lastPosition != null)
            {
                var elapsed = _lastPosition.GetElapsedTime();
                if (elapsed.TotalSeconds < 1.5)
                {
                    //Last position is still valid, go ahead and use it so we don't need to timeout
                    position = _lastPosition;
                }
            }

            var timer = System.Diagnostics.Stopwatch.StartNew();
            // Captures the next position from the processor event; the loop below polls the
            // captured variable every 3 ms.
            void OnGotPosition(object sender, GnssPositionReceivedEventArgs args)
            {
                if (args.Position != null)
                {
                    position = args.Position;
                    position.PositionProviderName = position.PositionProviderName ?? ProviderName;
                }
            }
            NmeaProcessor.GnssPositionReceived += OnGotPosition;
            while (timer.Elapsed < timeout && position == null)
            {
                // Cancellation is checked on every poll and surfaces as
                // OperationCanceledException.
                token?.ThrowIfCancellationRequested();
                await Task.Delay(3);
            }

            if (position == null)
            {
                Logger.Warn("Timeout waiting for updated GNSS position");
            }
            NmeaProcessor.GnssPositionReceived -= OnGotPosition;
            // The processor's current Position wins over the captured or cached one whenever it is
            // non-null.
            position = NmeaProcessor.Position ?? position;
            // With no position from any source, throws TimeoutException including fix type and
            // quality. Otherwise the result is cached for the 1.5 s reuse window.
            _lastPosition = position ?? throw new TimeoutException($"Failed to acquire a position from the GNSS device. Fix Type: {NmeaProcessor.FixType} Quality: {NmeaProcessor.FixQuality}");

            return position;
        }

        public override Task<GnssPosition> GetLastKnownLocationAsync()
        {
            // Serves the base class's last received position first. When nothing is known and the
            // port is not listening, returns null without starting it.
            if (LastReceivedPosition != null)
            {
                return Task.FromResult(LastReceivedPosition);
            }
            if (IsListening)
            {
                // Waits up to 1 s and can throw TimeoutException.
                return GetPositionAsync(TimeSpan.FromSeconds(1));
            }
            return Task.FromResult((GnssPosition)null);
        }

        public override async Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance,
          CancellationToken? cancellationToken = null)
        {
            if ((GnssDataProvider.provider?.IsEnabled).GetValueOrDefault())
            {
                Logger.Warn("Geolocator was already listening");
                return true;
            }
            var enablingTask = _enablingTask;
            // Starts a new enable only when none is running; otherwise joins the running one.
            if (enablingTask == null || enablingTask.IsCompleted)
            {
                try
                {
                    _enablingTask = InternalEnable(cancellationToken ?? CancellationToken.None);
                    await _enablingTask;
                }
                catch (Exception e)
                {
                    // Detection and enable failures are logged as warnings, not rethrown; the
                    // caller sees them only as a false result.
                    Logger.Warn(e.Message, e);
                }
                finally
                {
                    UpdateIsListening();
                }

                // Cleared so the next call starts a fresh attempt.
                _enablingTask = null;
            }
            else
            {
                // Unlike the branch above, an exception from the shared task propagates to this
                // caller.
                await enablingTask;
            }

            return GnssDataProvider.provider?.IsEnabled ?? false;
        }

        public override async Task<bool> StopListeningAsync()
        {
            try
            {
                Logger.Debug("Stopping listening on " + GetType().Name);
                if (GnssDataProvider.provider != null)
                {
                    // The provider is disabled but kept, so a later InternalEnable can re-enable
                    // the same connection.
                    await GnssDataProvider.provider.Disable();
                }
                return true;
            }
            finally
            {
                UpdateIsListening();
            }
        }

        public override string ProviderName
        {
            get
            {
                // Example: PortInfo is COM3 with DisplayName "GPS" and the provider is on COM3, or
                // no provider exists yet, so the result is "GPS". A provider on another port falls
                // through to the auto-detect names.
                if (PortInfo != null)
                {
                    if (GnssDataProvider.provider == null || GnssDataProvider.provider.PortName == PortInfo.PortName)
                    {
                        if (!string.IsNullOrEmpty(PortInfo.DisplayName))
                        {
                            return PortInfo.DisplayName;
                        }
                    }
                }

                if (GnssDataProvider.portInfo != null)
                {
                    // The detected port's name is shown only while its provider is enabled.
                    if (GnssDataProvider.provider?.IsEnabled ?? false)
                    {
                        return "Auto detect - " + GnssDataProvider.portInfo.DisplayName;
                    }
                }

                return "Auto detect port";
            }
        }

        INmeaProcessor INmeaGeoLocator.NmeaProcessor => NmeaProcessor;

        public async Task<SerialPortInfo[]> DetectGnssComPorts()
        {
            IList<SerialPortInfo> portDevices;
            // A configured port is the only candidate; otherwise every serial port the helper
            // reports is probed.
            if (PortInfo != null)
            {
                portDevices = new[] { PortInfo };
            }
            else
            {
                portDevices = await SerialPortHelper.GetSerialPortInfos(Logger, CancellationToken.None);
            }
            var quickDetect = false;
            // Bluetooth ports and QuickDetect both make probes leave the connection open once NMEA
            // is found.
            if (PortInfo?.IsBluetoothSerial == true)
            {
                quickDetect = true;
            }
            else if (QuickDetect)
            {
                quickDetect = true;
            }

            // Replaces the previous run's source and caps the whole run at 60 s.
            _token?.Dispose();
            _token = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var tasks = new List<Task>();
            foreach (var port in portDevices)
            {
                // All candidates are probed concurrently, each writing its result into its own
                // SerialPortInfo.
                tasks.Add(DetectGnssPort(port, _token.Token, quickDetect));
            }
            await Task.WhenAll(tasks);
            _token?.Dispose();
            // A port counts as found when DetectedBaudRate is set, including the -1 marker for
            // u-blox virtual ports.
            var ports = portDevices.Where(p => p.DetectedBaudRate.HasValue).ToArray();
            if (ports.Length == 0)
            {
                Logger.Warn($"Failed to find GNSS on {portDevices.Count} candidate ports");
                throw new IOException("Failed to detect Serial COM port with GNSS data");
            }

            return ports;
        }

        private static bool IsNmeaData(string nmeaCandidate)
        {
            // && binds tighter than ||, so this matches "$GP", or "GGA,", or all of "$G", a comma
            // and CRLF together. Example: "$GNRMC,…\r\n" passes through the last clause, but
            // "$GNRMC,…" without its line ending does not.
            return nmeaCandidate.Contains("$GP") ||
                nmeaCandidate.Contains("GGA,") ||
                nmeaCandidate.Contains("$G") &&
                nmeaCandidate.Contains(",") &&
                nmeaCandidate.Contains("\r\n");
        }

        private async Task InternalEnable(CancellationToken cancellationToken)
        {
            // There are three cases. A provider already on the configured port is reused. A
            // missing provider or unset PortInfo triggers detection. A provider on a port other
            // than PortInfo is re-enabled as it is.
            var dataProvider = GnssDataProvider.provider;
            if (dataProvider?.IsEnabled ?? false)
            {
                Logger.Warn("Serial port data provider was enabled previously");
                return;
            }

            if (dataProvider != null && dataProvider.PortName == PortInfo?.PortName)
            {
                Logger.Debug($"Data provider {dataProvider.PortName} existed previously");
            }
            else if (dataProvider == null || PortInfo == null)
            {
                Logger.Debug("GNSS dataprovider has not yet been detected");
                var portInfo = await DetectSerialDataProvider().ConfigureAwait(false);
                // With QuickDetect, detection may already have adopted the probe provider for this
                // same port info, so that open connection is kept instead of creating another.
                if (GnssDataProvider.provider != null && ReferenceEquals(GnssDataProvider.portInfo, portInfo))
                {
                    Logger.Debug($"Re-using existing data provider connection to {portInfo.DisplayName}");
                    dataProvider = GnssDataProvider.provider;
                }
                else
                {
                    dataProvider = SerialPortGnssDataProvider.Create(portInfo, Logger);
                    // Adds a second enabled-state handler next to the one the setter attaches;
                    // both recompute IsListening.
                    dataProvider.IsEnabledChanged += WhenSerialPortEnabledChanges;
                    GnssDataProvider = (dataProvider, portInfo);
                }
            }
            // Enable runs under the retry policy. The caller's token is passed through to each
            // attempt and also stops the retries.
            await _connectPolicy.ExecuteAsync(t => dataProvider.Enable(t), cancellationToken);
        }

        private void WhenSerialPortEnabledChanges(object sender, EventArgs e)
        {
            UpdateIsListening();
        }

        private void OnPositionChanged(object sender, GnssPositionReceivedEventArgs e)
        {
            if (e.Position != null)
            {
                // Fills in the provider name only when the processor left it empty.
                e.Position.PositionProviderName = e.Position.PositionProviderName ?? ProviderName;
            }

            SetCurrentPosition(e);
        }

        private async Task<SerialPortInfo> DetectSerialDataProvider()
        {
            var ports = await DetectGnssComPorts();
            if (ports == null || ports.Length == 0)
            {
                return null;
            }

            // Several NMEA ports without QuickDetect is an error, so the user must choose
            // PortInfo. With QuickDetect, the first found port in candidate order is used.
            if (ports.Length > 1 && !QuickDetect)
            {
                Logger.Warn("Multiple GNSS ports detected");
                foreach (var p in ports)
                {
                    Logger.Warn($"{p.PortName} @ {p.DetectedBaudRate}");
                }
                throw new InvalidOperationException(
                    $"Found {ports.Length} COM ports that were providing GNSS data. Specify the PortInfo property directly");
            }

            return ports[0];
        }

        private async Task DetectGnssPort(SerialPortInfo port, CancellationToken token, bool leaveConnectionOpen)
        {
            // Bluetooth serial is tried only at 115200; other ports iterate the provider's
            // BaudRates list in order.
            var baudRates = port.IsBluetoothSerial == true ? 
                new []{115200} : 
                SerialPortGnssDataProvider.BaudRates;

            if (port.DisplayName?.Contains("u-blox Virtual") == true || port.DeviceId?.Contains("UBLOXVCP") == true)
            {
                //Special cases to workaround situation where native windows API will not properly connect to a COM port
                Logger.Info("Using the U-BLOX workaround port");
                // These ports are not probed. The -1 marker makes them count as detected.
                port.DetectedBaudRate = -1;
                return;
            }

            // A configured Bluetooth port is assumed to run at 115200 without probing.
            if (PortInfo == port && port.IsBluetoothSerial == true)
            {
                port.DetectedBaudRate = baudRates.FirstOrDefault();
                return;
            }
            // A configured port with a positive baud rate from an earlier run is not probed again.
            if (PortInfo == port && (port.DetectedBaudRate ?? 0) > 0)
            {
                Logger.Info($"Baud rate {port.DetectedBaudRate} on {PortInfo.PortName} was detected previously");
                return;
            }

            ISerialPort serialPort = new NativeSerialPort(Logger);
            // One probe provider is reused for every baud rate; only its port name and rate change
            // per attempt.
            var dataProvider = new SerialPortGnssDataProvider(serialPort, port.IsBluetoothSerial == true);
            try
            {
                foreach (var baud in baudRates)
                {
                    // The shared token is cancelled by another probe's QuickDetect success or by
                    // the 60 s limit, and is checked before each new rate.
                    if (token.IsCancellationRequested)
                    {
                        Logger.Info($"Cancelling {baud} {(port.DisplayName ?? port.PortName)} detection");
                        return;
                    }
                    dataProvider.PortName = port.PortName;
                    dataProvider.BaudRate = baud;
                    try
                    {
                        Logger.Debug($"Detecting NMEA on {port.PortName} @ {baud}");
                        if (leaveConnectionOpen)
                        {
                            // Opening the port here makes DetectNmeaData see it as already
                            // enabled, so it does not close it afterwards and the connection
                            // survives a successful probe.
                            await dataProvider.Enable();
                        }
                        var nmeaDetected = await DetectNmeaData(dataProvider);
                        if (nmeaDetected)
                        {
                            Logger.Info($"Detected NMEA on {port.PortName} @ {baud}");
                            port.DetectedBaudRate = baud;

                            if (QuickDetect)
                            {
                                Logger.Info("Cancelling further detection because QuickDetect is enabled");
                                // Stops the sibling probes on the other ports.
                                _token.Cancel();
                                if (GnssDataProvider.provider?.IsEnabled == true &&
                                    !ReferenceEquals(GnssDataProvider.provider, dataProvider))
                                {
                                    // This exception is caught below and only logged. The token is
                                    // already cancelled, so the next loop pass returns.
                                    throw new InvalidOperationException($"Cannot connect to multiple GNSS ports");
                                }
                                
                                // Adopting the probe makes it the current provider, so the finally
                                // block below skips disposing it.
                                GnssDataProvider = (provider: dataProvider, port);
                            }

                            return; //Stop detecting this one
                        }
                        Logger.Info($"Failed to detect GNSS on {port.PortName} @ {baud}");
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        // Access denied ends this port at once, without trying the remaining
                        // rates.
                        Logger.Debug(e.Message, e);
                        Logger.Info("Unable to access " + port.PortName);
                        return;
                    }
                    catch (Exception e)
                    {
                        Logger.Debug($"Failed to detect NMEA on {port.PortName} @ {baud}", e);
                    }

                    // Closes a connection left open by leaveConnectionOpen when this rate produced
                    // nothing, before the next rate is tried.
                    if (port.DetectedBaudRate == null && dataProvider.IsEnabled)
                    {
                        Logger.Warn("Closing port " + port.PortName + " because no NMEA data detected");
                        await dataProvider.Disable();
                    }
                }

                Logger.Info("Failed to detect NMEA data on " + port.PortName);
            }
            finally
            {
                // Every probe provider is disposed unless it became the current provider.
                if (dataProvider != null && !ReferenceEquals(GnssDataProvider.provider, dataProvider)) await ((IAsyncDisposable)dataProvider).DisposeAsync();


            }
        }

        /// <summary>
        /// Listens for up to 1.5 s and reports whether the accumulated text looks like NMEA.
        /// </summary>
        private async Task<bool> DetectNmeaData(ISerialGnssDataProvider dataProvider)
        {
            var sb = new System.Text.StringBuilder();
            var detected = false;

            var taskSource = new TaskCompletionSource<bool>();


            void OnDataReceived(object sender, GnssDataReceivedEventArgs args)
            {
                // Chunks that contain none of "$", CRLF, "G" or "P" are dropped without touching
                // the buffer.
                if (!args.AsciiData.Contains("$") &&
                    !args.AsciiData.Contains("\r\n") &&
                    !args.AsciiData.Contains("G") && !args.AsciiData.Contains("P"))
                {
                    return;
                }
                sb.Append(args.AsciiData);
                var builderStr = sb.ToString();
                if (IsNmeaData(builderStr))
                {
                    detected = true;
                    taskSource.TrySetResult(true);
                    Logger.Debug("Detected NMEA: " + args.AsciiData);
                }
                else if (!builderStr.EndsWith("$") && !builderStr.EndsWith("G") || sb.Length > 1000)
                {
                    sb.Clear();
                }
            }

            dataProvider.DataReceived += OnDataReceived;

            // Closes the port afterwards only if this method opened it.
            var enabledLocal = false;

            try
            {
                if (!dataProvider.IsEnabled)
                {
                    await dataProvider.Enable().ConfigureAwait(false);
                    enabledLocal = true;
                }

                // Waits at most 1.5 s for the first match; the detected flag decides the result.
                await taskSource.Task.WithTimeout(TimeSpan.FromSeconds(1.5)).ConfigureAwait(false);
                if (!detected)
                {
                    Logger.Debug("No NMEA detected on " + dataProvider.PortName);
                }

                return detected;
            }
            finally
            {
                // Unsubscribes before disabling so no late chunk reaches the handler.
                dataProvider.DataReceived -= OnDataReceived;
                if (enabledLocal)
                {
                    await dataProvider.Disable().ConfigureAwait(false);
                }
            }
        }
    }
}
