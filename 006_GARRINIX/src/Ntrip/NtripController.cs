using LorroMex.IO;
using LorroMex.Logging;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Nmea;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Positioning;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Properties;
using Microsoft.AppCenter.Analytics;

namespace GARRINIX.Ntrip
{
    /// <summary>
    /// Runs the caster connection: it connects the stream, forwards correction data to the
    /// receiver, sends periodic GGA, reconnects after drops and keeps a status log.
    /// </summary>
    public class NtripController
    {
        /// <summary>
        /// Used both as the retry count per drop and as the limit for rapid repeated drops before
        /// giving up.
        /// </summary>
        private const int MaxReconnectAttempts = 3;
        public const int NtripConfigurationGroup = int.MaxValue;
        /// <summary>
        /// Time between GGA reports to the caster, in milliseconds (10 seconds).
        /// </summary>
        private const int SendGgaDelay = 10000;

        private readonly INmeaGnssDevice _device;
        private readonly Stopwatch _lastByteCountLog = new Stopwatch();
        private readonly Stopwatch _lastUnexpectedDisconnect = new Stopwatch();
        private readonly ISocketProvider _socketProvider;
        /// <summary>
        /// Rolling history of at most 200 entries, locked on itself while being changed.
        /// </summary>
        private readonly List<Tuple<DateTime, LogLevel, string>> _statusLog = new List<Tuple<DateTime, LogLevel, string>>();
        private CancellationToken _cancellationToken;
        private CancellationTokenSource? _cancellationTokenSource;
        private NtripConnectionState _connectionState;
        private IGnssDataProvider? _dataProvider;
        /// <summary>
        /// Set by a user-requested Disconnect; it stops HandleDisconnectEvent from reconnecting.
        /// </summary>
        private bool _isPermanantDisconnect;
        private int _lastByteCount;
        private NtripStream? _ntripStream;
        private NtripState _state;
        private int _subsequentDisconnects;

        public NtripController(INmeaGnssDevice device, IGnssDataProvider? dataProvider, ISocketProvider socketProvider, ILogger logger)
        {
            _dataProvider = dataProvider;
            _device = device;
            _device.GnssPositionStatusChanged += OnGnssStatusChanged;
            _socketProvider = socketProvider;
            Logger = logger;
            _connectionState = NtripConnectionState.Disconnected;
        }

        public NtripConnectionState ConnectionState
        {
            get
            {
                return _connectionState;
            }

            // Raises the event on every set, even when the value is unchanged.
            set
            {
                var oldState = _connectionState;
                _connectionState = value;

                RaiseConnectionStateChanged(value, oldState);
            }
        }

        public ILogger Logger { get; }

        /// <summary>
        /// Gets a value indicating whether the Ntrip Stream is successfully connected to the Caster.
        ///
        /// Note: Connected basically means that the connection between device and caster is open, but does not
        /// mean that any corrections are currently being received, or that those corrections are being applied to
        /// the position fix.
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        /// The stream in use while <see cref="Connected"/>; null otherwise.
        /// </summary>
        public NtripStream? ConnectedStream => Connected ? _ntripStream : null;

        public NtripState State
        {
            get
            {
                return _state;
            }

            // Unlike ConnectionState, this raises StateChanged only on a real change.
            private set
            {
                if (_state != value)
                {
                    _state = value;
                    RaiseStateChanged();
                }
            }
        }

        public IReadOnlyList<Tuple<DateTime, LogLevel, string>> StatusLog => _statusLog;

        public NtripStartConfig StartNtripConfiguration { get; private set; }

        public int TotalBytesReceived { get; private set; }

        /// <summary>
        /// An event that is raised when the ConnectionState changes.
        /// </summary>
        public event EventHandler<NtripConnectionStateChangedEventArgs>? ConnectionStateChanged;

        /// <summary>
        /// An event that is raised when the Ntrip is disconnected from the Caster, no matter the reason.
        /// </summary>
        public event EventHandler<NtripStreamDisconnectedEventArgs>? Disconnected;

        /// <summary>
        /// An event that is raised when the NtripState changes.
        /// </summary>
        public event EventHandler? StateChanged;

        protected void Log(LogLevel level, string format, params object[] parameters)
        {
            string message = string.Format(format,
                                           parameters);

            Log(level, message);
        }

        /// <summary>
        /// AdvancedDebug entries skip the logger but still go into the status log and event; an
        /// unknown level throws before anything is recorded.
        /// </summary>
        protected void Log(LogLevel level, string message)
        {
            switch (level)
            {
                case LogLevel.Info:
                    Logger.Info(message);
                    break;
                case LogLevel.Debug:
                    Logger.Debug(message);
                    break;
                case LogLevel.Warn:
                    Logger.Warn(message);
                    break;
                case LogLevel.Error:
                    Logger.Error(message);
                    break;
                case LogLevel.Fatal:
                    Logger.Fatal(message);
                    break;
                case LogLevel.AdvancedDebug:
                    // don't log these to file, they are redundant
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(level), level, null);
            }

            lock (_statusLog)
            {
                _statusLog.Add(new Tuple<DateTime, LogLevel, string>(DateTime.Now, level, message));
                // Drops the oldest entry once the count passes 200, keeping memory bounded.
                if (_statusLog.Count > 200)
                {
                    _statusLog.RemoveAt(0);
                }
            }

            RaiseLogStatusChanged(level, message);
        }

        public event EventHandler<Tuple<DateTime, LogLevel, string>>? LogStatusChanged;

        /// <summary>
        /// Registration order sets the order of the entries in the group; the mount point and start
        /// entries depend on the caster config created here.
        /// </summary>
        public void RegisterReceiverConfigurations(IConfigurationManager configurationManager)
        {
            configurationManager.RegisterGroup(NtripConfigurationGroup, Resources.NtripConfigurationGroup, -1, 0);

            var config = new NtripConfiguration(_socketProvider);
            configurationManager.Register(config, NtripConfigurationGroup);

            var mountPointsConfig = new NtripMountPointsConfig(config, _socketProvider);
            configurationManager.Register(mountPointsConfig, NtripConfigurationGroup);

            StartNtripConfiguration = new NtripStartConfig(this, config, mountPointsConfig);
            configurationManager.Register(StartNtripConfiguration, NtripConfigurationGroup);

            configurationManager.Register(new NtripUseTlsConfiguration(), NtripConfigurationGroup);
        }

        /// <summary>
        /// Initiates a connection to the Ntrip Stream caster.
        /// </summary>
        public async Task Connect(byte[] hostAddress, int port, string mountpoint,
                                  NTripAuthenticationType authenticationType, NetworkCredential credentials, bool sendGga, string? hostName = null, bool sslTls = false)
        {
            TotalBytesReceived = 0;
            _lastByteCount = 0;
            try
            {
                // A caster whose source table marks the mount point as needing NMEA gets GGA even
                // when the user turned it off; an unknown answer leaves the user's choice.
                var sendGgaToCaster = sendGga;
                if (!sendGga)
                {
                    // we can check the caster if GGA is required, in which case we will send it wether the user chose to or not
                    var forceGga = await CheckIfNmeaRequired(hostAddress, port, mountpoint);

                    if (forceGga == true)
                    {
                        sendGgaToCaster = true;
                    }
                }

                State = NtripState.Connecting;
                _isPermanantDisconnect = false;
                _subsequentDisconnects = 0;

                Log(LogLevel.Info, "NTRIP connection initiated for mountpoint: {0}", mountpoint);

                // Closes any earlier session internally, so _isPermanantDisconnect stays false for
                // the new one.
                if (Connected)
                {
                    Logger.WarnFormatted("NTRIP was connected previously when connect was called for mountpoint {0}", mountpoint);
                    Disconnect(isInternal: true, unexpected: false);
                }

                // Detaches the old stream's handlers before replacing it, so a late event from it
                // cannot reach this controller.
                if (_ntripStream is not null)
                {
                    _ntripStream.Disconnected -= OnNtripStreamDisconnected;
                    _ntripStream.RtcmDataAvailable -= OnRtcmDataReceived;
                }

                _ntripStream = new NtripStream(hostAddress, port, mountpoint, _socketProvider, authenticationType, credentials, sendGgaToCaster, _device, Logger, sslTls) { HostName = hostName };
                _ntripStream.Disconnected += OnNtripStreamDisconnected;
                _ntripStream.RtcmDataAvailable += OnRtcmDataReceived;

                // Polled every 100 ms with a 30-second limit; on timeout the connect task is left
                // running and the catch below tears down the stream.
                Task connectTask = _ntripStream.ConnectAsync();

                var timer = Stopwatch.StartNew();
                while (!connectTask.IsCompleted)
                {
                    if (timer.ElapsedMilliseconds > 30000)
                    {
                        throw new TimeoutException("Time out connecting to " + mountpoint);
                    }
                    await Task.Delay(100);
                }

                // Unwraps the inner exception so the message shows the socket or caster error
                // instead of the aggregate wrapper.
                if (connectTask.IsFaulted)
                {
                    string message = connectTask.Exception!.InnerException?.Message ?? connectTask.Exception.Message;
                    throw new Exception($"NTRIP failed to connect: {message}", connectTask.Exception);
                }

                // Note: Connected basically means that the connection between device and caster is open, and corrections
                // are being received from the caster, but does not mean that those corrections are being applied
                // to the position fix.
                ConnectionState = NtripConnectionState.Connected;
                Connected = true;

                Analytics.TrackEvent("NTRIP Connected");

                // By setting this to nil, the receiver will respond to GGA regardless of what the caster requests,
                // rather than relying on a response type from which the caster might want static coordinates,
                // which it won't actually use.
                // If this becomes a problem we'll need to expose the setting in NTRIP config instead of changing this.
                if (_device is HemisphereReceiver hemisphereReceiver)
                {
                    hemisphereReceiver.LastCorrectionMatchTimeStamp = null;
                }

                // Subscribed only after a successful connect; Disconnect removes it.
                _device.GgaReceived += OnGgaReceived;

                // The loop is started whenever GGA goes to the caster, whether the user chose it or
                // the source table forces it.
                if (sendGgaToCaster)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                    _cancellationToken = _cancellationTokenSource.Token;
                    StartSendGgaLoop().DoNotAwait(Logger);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, e.Message);
                State = NtripState.Disconnected;
                Disconnect(isInternal: true, unexpected: true);
                throw;
            }
        }

        private async Task StartSendGgaLoop()
        {
            // Deliberately infinite, this will run until cancelled by the token.
            while (true)
            {
                await _ntripStream.SendGgaData();
                Logger.Debug("Sent gga data");

                try
                {
                    // Cancelling the token ends the wait early; the loop then disposes its own
                    // token source.
                    await Task.Delay(SendGgaDelay, _cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    Logger.Debug("canceled gga");
                    _cancellationTokenSource.Dispose();

                    break;
                }
            }
        }

        private void CancelGgaLoop()
        {
            if (_cancellationTokenSource is { IsCancellationRequested: false })
            {
                _cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Returns true or false from the caster's source table entry for the mount point. Returns
        /// null when the table can't be fetched, the mount point isn't listed, or any error occurs.
        /// </summary>
        private async Task<bool?> CheckIfNmeaRequired(byte[] hostAddress, int port, string mountpoint)
        {
            try
            {
                // Fetched without SSL no matter how the stream itself connects.
                var sourceTable = await NtripSourceTable.Fetch(hostAddress, port, _socketProvider, Logger);

                if (sourceTable != null)
                {
                    NtripStreamDescriptor? match = null;

                    foreach (var stream in sourceTable.Streams)
                    {
                        if (stream.MountPoint == mountpoint)
                        {
                            match = stream;
                            break;
                        }
                    }

                    if (match != null)
                    {
                        if (match.NmeaRequired)
                        {
                            Log(LogLevel.Warn, "GGA is required for this caster although it was not specified");
                            return true;
                        }

                        return false;
                    }

                    Log(LogLevel.Warn, "Could not find {0} mount point in list of available mountpoints", mountpoint);
                }
                else
                {
                    Logger.Warn("Failed to fetch source table");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
            }

            return null; // if we don't know the answer, return nil, which means we should rely on the configuration
        }

        private void OnGnssStatusChanged(object sender, GnssPositionStatusChangedEventArgs e)
        {
            // Losing the position device ends the session with a user-style Disconnect, which also
            // blocks reconnects.
            if (e.Status == GnssPositionStatus.NoData)
            {
                if (Connected)
                {
                    // loss of device connection is a permanent error that cannot reconnect
                    Disconnect();
                    Log(LogLevel.Info, "Device disconnected so NTRIP connection was disconnected");
                }
                else if (State != NtripState.Inactive)
                {
                    State = NtripState.Inactive;
                    Log(LogLevel.Info, "Device disconnected so NTRIP connection set to inactive");
                }
            }
        }

        private void OnGgaReceived(object sender, NmeaGgaStringEventArgs e)
        {
            if (Connected)
            {
                // Determine whether or not corrections are actually being applied
                if (e.GgaString.FixQuality == FixQuality.RTK || e.GgaString.FixQuality == FixQuality.RTKFloat)
                {
                    State = NtripState.CorrectionsApplied;
                }
                else if (e.GgaString.FixQuality == FixQuality.Invalid || e.GgaString.FixQuality == FixQuality.GPS)
                {
                    State = NtripState.Connecting;
                }
            }
            else
            {
                State = NtripState.Disconnected;
                Logger.Warn("GGA received but NTRIP was not connected");
            }
        }

        private void OnNtripStreamDisconnected(object? sender, NtripStreamDisconnectedEventArgs args)
        {
            HandleDisconnectEvent(args).DoNotAwait(Logger);
        }

        /// <summary>
        /// Reconnect policy: a permanent disconnect never retries, an expected drop just tears
        /// down, and an unexpected drop retries unless drops keep recurring.
        /// </summary>
        private async Task HandleDisconnectEvent(NtripStreamDisconnectedEventArgs args)
        {
            if (_isPermanantDisconnect)
            {
                // we don't want to try and reconnect
                Disconnect(isInternal: false, unexpected: args.Unexpected);
                ConnectionState = NtripConnectionState.Disconnected;
                return;
            }

            if (args.Unexpected)
            {
                Logger.Debug("Unexpected NTRIP disconnect");

                // A drop within 10 seconds of the previous retry counts toward the limit. With 3
                // attempts allowed, the third quick drop in a row stops reconnecting.
                if (_lastUnexpectedDisconnect.ElapsedMilliseconds > 0 &&
                    _lastUnexpectedDisconnect.ElapsedMilliseconds < 10000)
                {
                    // The device is having a difficult time maintaining a stable connection to the caster, try to connect
                    // a limited number of times and stop trying if we fail, so we don't drain the device's battery.
                    _subsequentDisconnects++;

                    if (_subsequentDisconnects >= MaxReconnectAttempts)
                    {
                        Log(LogLevel.Warn, $"Cannot maintain NTRIP connection for mount point: {_ntripStream.Mountpoint}");
                        Disconnect(isInternal: true, unexpected: true);
                        ConnectionState = NtripConnectionState.Disconnected;
                        _subsequentDisconnects = 0;
                        _lastUnexpectedDisconnect.Reset();
                        return;
                    }
                }
                else
                {
                    _subsequentDisconnects = 0;
                }

                // To set something as reconnect similar to UGNSS, we need to also check if the receiver is connected.
                // The receiver is the boss for connectivity.
                if (!_device.IsEnabled)
                {
                    Log(LogLevel.Warn, "NTRIP connection lost because receiver is no longer connected");
                    Disconnect(isInternal: true, unexpected: true);
                    return;
                }

                Log(LogLevel.Warn, "NTRIP connection lost, attempting to reconnect.");
                // Marks the start of this recovery so the next drop can be measured against it.
                _lastUnexpectedDisconnect.Restart();

                // Up to 3 reconnect tries with 100 ms between them and no wait after the last.
                for (var attempt = 0; attempt < MaxReconnectAttempts; ++attempt)
                {
                    var reconnected = await _ntripStream!.TryReconnect();

                    if (reconnected)
                    {
                        Logger.InfoFormatted("NTRIP connection restored for mountpoint: {0}.", _ntripStream.Mountpoint);
                        return;
                    }

                    if (attempt != MaxReconnectAttempts - 1)
                    {
                        // Sleep a bit before trying again, but not if this was our last attempts
                        await Task.Delay(100).ConfigureAwait(false);
                    }
                }

                ConnectionState = NtripConnectionState.Disconnected;
                Log(LogLevel.Warn, "Failed to restore NTRIP connection for mountpoint: {0}.", _ntripStream.Mountpoint);
                Disconnect(isInternal: true, unexpected: true);
            }
            else
            {
                ConnectionState = NtripConnectionState.Disconnected;
                Disconnect(isInternal: true, unexpected: false);
            }
        }

        /// <summary>
        /// async void event handler: send errors are caught here, because nothing awaits this
        /// method.
        /// </summary>
        private async void OnRtcmDataReceived(object? sender, RtcmDataAvailableEventArgs args)
        {
            if (_dataProvider != null)
            {
                try
                {
                    // this configuration is not the ASCII version, and can only be processed by our direct data feed
                    await _dataProvider.SendCommand(args.Data).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log(LogLevel.Error, "Failed to send correction data to GNSS receiver");
                    Logger.Error("GNSS receiver failed to send RTCM data", e);
                }
            }
            else
            {
                Log(LogLevel.Warn, "Failed to find a GNSS receiver to send RTCM data to");
            }

            // log bytes received over time. apple's default TCPSocket returns 1024 bytes or so most of the time
            // autojump returns 5-10k bytes with every response. we only want to see if there is a trickle coming in
            // so that we don't overwhelm the device.
            TotalBytesReceived += args.Data.Length;

            // Logs bytes received at most once every 5 seconds; the first chunk logs at once
            // because the stopwatch has not started yet.
            if (!_lastByteCountLog.IsRunning || _lastByteCountLog.Elapsed.TotalSeconds > 5)
            {
                Log(LogLevel.Debug,
                    "Received {0} bytes in last {1:N1} sec",
                    TotalBytesReceived - _lastByteCount,
                    _lastByteCountLog.Elapsed.TotalSeconds);
                _lastByteCount = TotalBytesReceived;
                _lastByteCountLog.Restart();
            }
        }

        private void RaiseConnectionStateChanged(NtripConnectionState newState, NtripConnectionState oldState)
        {
            ConnectionStateChanged?.Invoke(this, new NtripConnectionStateChangedEventArgs(newState, oldState));
        }

        private void RaiseDisconnected(bool unexpected)
        {
            if (unexpected)
            {
                Log(LogLevel.Warn, "Unexpected NTRIP disconnect");
                State = NtripState.Disconnected;
            }
            else
            {
                State = NtripState.Inactive;

                if (_device is HemisphereReceiver hemisphereReceiver)
                {
                    // For Hemisphere receivers, we need to reset the timestamp to null so that it shows up after a connection.
                    hemisphereReceiver.LastCorrectionMatchTimeStamp = null;
                }
            }

            Disconnected?.Invoke(this, new NtripStreamDisconnectedEventArgs(unexpected));
        }

        public void Disconnect()
        {
            Disconnect(isInternal: false, unexpected: false);
        }

        /// <summary>
        /// isInternal false marks the disconnect as permanent. Stream events and GGA are unhooked
        /// before the socket closes, so closing does not trigger HandleDisconnectEvent again.
        /// </summary>
        private void Disconnect(bool isInternal, bool unexpected)
        {
            if (!isInternal)
            {
                _isPermanantDisconnect = true;
            }

            if (_ntripStream is not null)
            {
                Log(LogLevel.Info, "NTRIP disconnecting: {0}", _ntripStream.Mountpoint);
                _ntripStream.Disconnected -= OnNtripStreamDisconnected;
                _ntripStream.RtcmDataAvailable -= OnRtcmDataReceived;
                _device.GgaReceived -= OnGgaReceived;

                // The socket is closed only for a live session; close errors are logged and do not
                // stop the teardown.
                if (Connected)
                {
                    try
                    {
                        _ntripStream.Disconnect();
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.Message, e);
                        Log(LogLevel.Error, e.Message);
                    }
                }

                ConnectionState = NtripConnectionState.Disconnected;
                RaiseDisconnected(unexpected);
            }
            else if (Connected)
            {
                Logger.Warn("NTRIP strip was null when disconnect requested");
            }

            // Runs whether or not a stream exists, so State always ends Inactive and Connected
            // false.
            CancelGgaLoop();
            State = NtripState.Inactive;
            Connected = false;
        }

        public void UpdateDataProvider(IGnssDataProvider? dataProvider)
        {
            _dataProvider = dataProvider;
        }

        protected virtual void RaiseStateChanged()
        {
            // Logs a debug line when no one is listening for the state change.
            if (StateChanged != null)
            {
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                Logger.DebugFormatted("No handlers to listen for NTRIP state change to {0}", State);
            }
        }

        protected void RaiseLogStatusChanged(LogLevel level, string message)
        {
            RaiseLogStatusChanged(new Tuple<DateTime, LogLevel, string>(DateTime.Now, level, message));
        }

        protected virtual void RaiseLogStatusChanged(Tuple<DateTime, LogLevel, string> e)
        {
            LogStatusChanged?.Invoke(this, e);
        }
    }
}
