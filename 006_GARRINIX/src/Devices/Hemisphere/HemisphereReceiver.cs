/*
 * Drives a receiver over a GnssReceiver connection: detection sends an info command, and
 * initialisation then registers configuration items, reads subscription, receiver and SBAS state,
 * and starts a background loop that polls the correction source with JDIFF every two seconds.
 * Binary position messages become GnssPosition objects raised as events. NMEA parse failures are
 * scanned for "BIN" text, which switches on a binary handler. Cached command objects, the two
 * correction source properties and the poller's task and token source pair are shared state,
 * managed by Enable, Disable, Dispose and the data provider callbacks. InfoCommand must be filled
 * before configurations are registered, because registration reads its GPS engine.
 */
using LorroMex.IO;
using LorroMex.Logging;
using Galsanex;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Devices.Hemisphere.PELNERO;
using GARRINIX.Geometry;
using GARRINIX.Ntrip;
using GARRINIX.Positioning;
using GARRINIX.Properties;
using Polly;
using System;
using System.Buffers;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Nmea;

namespace GARRINIX.Devices.Hemisphere
{
    public class HemisphereReceiver : GnssReceiver, ICorrectedGeoLocator
    {
        /// <summary>
        /// Maps the NavMode field of a binary position message to the enum. Values above 255 give
        /// NoFix. Otherwise, bit 7 set means Manual whatever the low bits hold (0x84 gives Manual),
        /// and 1 to 6 map in order to the fix states.
        /// </summary>
        private static HemisphereNavMode ConvertToNavMode(Binary1Message msg)
        {
            // sanity check!
            if (msg.NavMode > byte.MaxValue)
            {
                return HemisphereNavMode.NoFix;
            }

            byte navModeByte = Convert.ToByte(msg.NavMode);

            // manual mode is flagged with the MSB set, rather than a distinct number
            if (ByteExtension.IsBitSet(navModeByte, 7))
            {
                return HemisphereNavMode.Manual;
            }
            else
            {
                // With bit 7 clear the byte is 0 to 127; only 1 through 6 name a fix, so 0 and 7
                // to 127 fall through to the default and give NoFix.
                switch (navModeByte)
                {
                    default:
                        return HemisphereNavMode.NoFix;
                    case 1:
                        return HemisphereNavMode.Fix2DNoDiff;
                    case 2:
                        return HemisphereNavMode.Fix3DNoDiff;
                    case 3:
                        return HemisphereNavMode.Fix2DDiff;
                    case 4:
                        return HemisphereNavMode.Fix3DDiff;
                    case 5:
                        return HemisphereNavMode.RtkFloat;
                    case 6:
                        return HemisphereNavMode.RtkFixed;
                }
            }
        }

        /// <summary>
        /// The source name is formatted into the argument, so a source of ATLAS gives
        /// ",ATLAS,SAVE". After the reply, ActiveCorrectionSource is taken from what the command
        /// parsed, and its setter raises CorrectionSourceChange only if the value differs. A
        /// failure is logged and swallowed, and the previous source stays in place.
        /// </summary>
        public async Task ConfigureDifferentialCorrectionMode(CorrectionSourceType correctionSourceType)
        {
            try
            {
                var jdiffCommand = new JDiffCommand($",{correctionSourceType},SAVE");
                var result = await SendCommand(jdiffCommand)
                    .ConfigureAwait(false);
                
                this.ActiveCorrectionSource = jdiffCommand.ActiveCorrectionSource;
            }
            catch (Exception ex)
            {
                this.Logger.Error("Failed to configure differenetial correction mode", ex);
            }
        }

        /// <summary>
        /// Takes the JWaasPrn command from HemisphereCommands, sets its mode and sends it. The
        /// cache is read back from cmd.Mode after the exchange, so whatever the command holds then
        /// becomes SbasCorrectionMode. On failure neither the cache nor the event is touched.
        /// </summary>
        public async Task ConfigureSbasCorrectionMode(SBAS correctionMode)
        {
            JWaasPrnCommand cmd = HemisphereCommands.JWaasPrn;
            cmd.Mode = correctionMode;

            try
            {
                var result = await SendCommand(cmd)
                    .ConfigureAwait(false);

                _sbasCorrectionMode = cmd.Mode;

                SbasCorrectionModeChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                this.Logger.Error("Failed to configure SBAS correction mode", ex);
            }
        }

        /// <summary>
        /// Raised by the ActiveCorrectionSource setter on any change, and by the
        /// RequestedCorrectionSource setter when NTRIP states are involved;
        /// ActiveCorrectionSourceChanged forwards its subscriptions here.
        /// </summary>
        public event EventHandler CorrectionSourceChange;
        public event EventHandler SbasCorrectionModeChanged;

        /// <summary>
        /// The public path always stops the correction poller before the base disable.
        /// </summary>
        public override async Task Disable()
        {
            await DisableInternal(true);
        }

        /// <summary>
        /// stopPolling is false when this is called from inside the polling loop. Awaiting
        /// DisableCorrectionSourcePolling there would wait on the very task that is running it,
        /// until its five-second timeout.
        /// </summary>
        private async Task DisableInternal(bool stopPolling)
        {
            if (stopPolling)
            {
                await this.DisableCorrectionSourcePolling();
            }

            await base.Disable()
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Base enable comes first so commands can flow; Initialize then queries the receiver and
        /// restarts the poller.
        /// </summary>
        public override async Task Enable(CancellationToken? cancellationToken = null)
        {
            await base.Enable(cancellationToken)
                .ConfigureAwait(false);

            await Initialize()
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Marks the cached JSHOW result stale so the next GetValidActiveConfiguration sends JSHOW
        /// again; does nothing when nothing is cached.
        /// </summary>
        public void ExpireActiveConfiguration()
        {
            if (_activeConfiguration != null)
            {
                _activeConfiguration.Expired = true;
            }
        }

        public event EventHandler<GenerateActivationRequestArgs> GenerateActivationRequestClicked;

        /// <summary>
        /// Returns the cached JSHOW command while it isn't expired. Otherwise it sends a fresh
        /// JSHOW, and a reply with a response is cached. When the send throws or yields no
        /// response, returnNullIfFailed chooses between null and the unanswered command object, so
        /// callers with the default argument can receive a command whose Response is null.
        /// </summary>
        public async Task<JshowCommand> GetValidActiveConfiguration(bool returnNullIfFailed = false)
        {
            if (_activeConfiguration != null && !_activeConfiguration.Expired)
            {
                return _activeConfiguration;
            }

            var command = HemisphereCommands.Jshow;
            try
            {
                var result = await this.SendCommand(command).ConfigureAwait(false);
                if (command.Response != null)
                {
                    _activeConfiguration = command;
                    // The null-coalescing keeps the first port learned; later JSHOW replies don't
                    // overwrite a known ConnectedPort.
                    this.ConnectedPort = ConnectedPort ?? command.ConnectedPort;
                }
                else if (returnNullIfFailed)
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                this.Logger.Warn("Failed to invalidate JSHOW command to refresh configurations", ex);
                if (returnNullIfFailed)
                {
                    return null;
                }
            }

            return command;
        }

        /// <summary>
        /// Turns a decoded binary position message into a GnssPosition event. The existing Position
        /// object is reused when there is one, so any field not set here keeps its earlier value.
        /// Manual matches no case in the fix switch, so FixType and FixQuality keep whatever the
        /// reused object held.
        /// </summary>
        public void HandleBinaryPositionData(Binary1Message msg, TimeSpan elapsed, ReadOnlySpan<byte> messageData)
        {
            HemisphereNavMode navMode = ConvertToNavMode(msg);

            // don't create a position if we have an invalid nav mode
            if (navMode == HemisphereNavMode.NoFix)
            {
                // NoFix messages still reach DataProcessed, tagged with the raw NavMode in hex
                // (e.g. "BIN1-NO FIX 00"), but no position event is raised.
                using (GnssProcessedDataEventArgs eventArgs =
                       this.GetProcessdDataEventArgs($"BIN1-NO FIX {msg.NavMode:X2}\r\n", messageData))
                {
                    RaiseDataProcessed(eventArgs);
                }

                return;
            }

            GnssPosition pos = this.Position;
            if (pos == null)
            {
                pos = new GnssPosition();
            }

            pos.Latitude = msg.Latitude;
            pos.Longitude = msg.Longitude;

            pos.SatellitesInFix = msg.NumberOfSatellites;
            pos.SeaLevelAltitude = msg.Height;
            pos.PositionSourceType = PositionSourceType.ExternalGnssReceiver;
            pos.PositionProviderName = this.ReceiverName;

            // East and north velocity form a line from the origin. Subtracting its angle from 90
            // turns an X-axis angle into a bearing measured from the Y axis. Example: an angle of
            // 180 gives -90, which the wrap below turns into 270; an angle of 45 gives 45
            // unchanged.
            var speed = new CartesianLine(new Point2D(0.0, 0.0), new Point2D(msg.VelocityEast, msg.VelocityNorth));
            var bearing = 90 - speed.AngleInDegrees;

            // Pivot from X axis to Y axis known as true heading
            if (bearing < 0)
            {
                bearing = 360 + bearing;
            }

            if (bearing > 360)
            {
                bearing = bearing - 360;
            }

            pos.TrueHeading = bearing;

            // Backdates the receive time by elapsed, so a message passed in 200 ms after it was
            // timed gets a ReceiveTime 200 ms earlier than now.
            pos.ReceiveTime = DateTime.UtcNow.Subtract(elapsed);

            switch (navMode)
            {
                case HemisphereNavMode.Fix2DNoDiff:
                    pos.FixType = FixType.TwoDimensional;
                    pos.FixQuality = FixQuality.GPS;
                    break;
                case HemisphereNavMode.Fix3DNoDiff:
                    pos.FixType = FixType.ThreeDimensional;
                    pos.FixQuality = FixQuality.GPS;
                    break;
                case HemisphereNavMode.Fix2DDiff:
                    pos.FixType = FixType.TwoDimensional;
                    pos.FixQuality = FixQuality.DGPS;
                    break;
                case HemisphereNavMode.Fix3DDiff:
                    pos.FixType = FixType.ThreeDimensional;
                    pos.FixQuality = FixQuality.DGPS;
                    break;
                case HemisphereNavMode.RtkFloat:
                    pos.FixQuality = FixQuality.RTKFloat;
                    pos.FixType = FixType.ThreeDimensional;
                    break;
                case HemisphereNavMode.RtkFixed:
                    pos.FixType = FixType.ThreeDimensional;
                    pos.FixQuality = FixQuality.RTK;
                    break;
            }

            // N7 prints seven decimal places. The position event is raised inside the using block,
            // before the pooled buffer held by eventArgs is released.
            using (GnssProcessedDataEventArgs eventArgs = this.GetProcessdDataEventArgs($"BIN1-{pos.Latitude:N7}, {pos.Longitude:N7}\r\n", messageData))
            {
                RaiseDataProcessed(eventArgs);
                RaiseGnssPositionReceived(new GnssPositionReceivedEventArgs(pos));
            }
        }

        public event EventHandler JascD1CommandActivationEvent;

        /// <summary>
        /// The argument is ignored; the event is raised synchronously and a completed task is
        /// returned.
        /// </summary>
        public Task OnOpenWebViewMessage(IGnssReceiver arg = null)
        {
            this.OpenWebViewMessage?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reports binary messages that have no dedicated handler as text: "BIN", the header ID, a
        /// dash, then the bytes in hex with separators removed, so bytes 0A 1B appear as "0A1B".
        /// </summary>
        public void OnUnhandledBinaryDataReceived(BinaryMessageHeader header, ReadOnlySpan<byte> data)
        {
            using (GnssProcessedDataEventArgs eventArgs = this.GetProcessdDataEventArgs($"BIN{header.ID}-{BitConverterCompat.ToString(data, 0).Replace("-", string.Empty)}\r\n", data))
            {
                this.RaiseDataProcessed(eventArgs);
            }
        }

        /// <summary>
        /// A ReadOnlySpan can't be stored in event args, so the bytes are copied into a rented pool
        /// buffer. A rental can be longer than requested, so the real length travels with it. The
        /// args take the rental, and callers dispose them through using to return it.
        /// </summary>
        private GnssProcessedDataEventArgs GetProcessdDataEventArgs(string message,
            ReadOnlySpan<byte> data)
        {
            var memoryOwner = MemoryPool<byte>.Shared.Rent(data.Length);
            data.CopyTo(memoryOwner.Memory.Span);

            return new GnssProcessedDataEventArgs(message, memoryOwner, data.Length);
        }

        public event EventHandler OpenWebViewMessage;

        /// <summary>
        /// Copying the delegate to a local avoids a race with an unsubscribe between the null check
        /// and the call.
        /// </summary>
        public void RaiseGenerateActivationRequestClicked(GenerateActivationRequestArgs e)
        {
            var handler = this.GenerateActivationRequestClicked;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// The guard flag drops overlapping calls instead of queuing them, and finally clears it
        /// even on failure. A cached subscription command is reused, so a refresh updates that same
        /// object. Only the first successful fetch caches it, shows the near-expiration notice
        /// (unless a forced refresh was asked for) and tunes the Atlas limit.
        /// </summary>
        public async Task RetrieveJkShowSubscriptionInfo()
        {
            if (_isRetrievingJkShowSubscriptionInfo)
            {
                return;
            }

            _isRetrievingJkShowSubscriptionInfo = true;
            this.Logger.Debug("RetrieveJkShowSubscriptionInfo: beginning retrieve");
            var command = this._activeSubscription ?? HemisphereCommands.JkShowCommand("");
            try
            {
                var result = await this.SendCommand(command)
                    .ConfigureAwait(false);
                if (_activeSubscription == null)
                {
                    _activeSubscription = command;
                    if (!ForceActiveSubscriptionRefresh)
                    {
                        _activeSubscription.NotifyUserIfNearExpiration();
                    }

                    if (_activeSubscription.IsAtlasSubscriptionActive)
                    {
                        await EnsureProperAtlasLimitConfigured(_activeSubscription).ConfigureAwait(false);
                    }
                }

                // Cleared only after a successful send; a failing call leaves the forced-refresh
                // request set for the next call.
                ForceActiveSubscriptionRefresh = false;
            }
            catch (Exception ex)
            {
                this.Logger.Error("Failed to get subscription info", ex);
            }
            finally
            {
                _isRetrievingJkShowSubscriptionInfo = false;
            }
        }

        /// <summary>
        /// Reuses the cached info command when present so a refresh updates the same object;
        /// OnCommandCompleted also stores any completed JI command in the same field.
        /// </summary>
        public async Task RetrieveReceiverInfo()
        {
            var command = this._receiverInfo ?? HemisphereCommands.ReceiverInfo;

            try
            {
                var result = await this.SendCommand(command)
                    .ConfigureAwait(false);

                if (this._receiverInfo == null)
                {
                    this._receiverInfo = command;
                }
            }
            catch (Exception ex)
            {
                this.Logger.Warn("Failed to get receiver info", ex);
            }
        }

        /// <summary>
        /// The base save runs first. JSAVE goes to the receiver only when SaveCommandsSent is above
        /// zero; at zero only an info line is logged. A failing JSAVE is logged at debug level and
        /// doesn't fail the save.
        /// </summary>
        public override async Task Save(ISettingStore storage)
        {
            await base.Save(storage)
                .ConfigureAwait(false);

            if (this.SaveCommandsSent > 0)
            {
                JSaveCommand cmd = HemisphereCommands.JSave;
                try
                {
                    var result = await this.SendCommand(cmd);
                }
                catch (Exception ex)
                {
                    this.Logger.Debug("Failed to save settings on hemisphere receiver", ex);
                }
            }
            else
            {
                this.Logger.Info(
                    "Save called on hemisphere but no commands were sent so JSave command will not be sent.");
            }
        }

        /// <summary>
        /// Queries JFREQ. If it doesn't report auto, sends "JFREQ,0" with a five-second timeout and
        /// silent failure; the log line after it treats that command as turning auto on. With
        /// tryagain true, a failure of either send triggers one more full attempt. The retry passes
        /// false, so it can't repeat further, and all failures end up swallowed.
        /// </summary>
        public async Task SendAutoJFreqCommand(bool tryagain = false)
        {
            var cmd = new JFreqCommand();

            try
            {
                var result = await this.SendCommand(cmd)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (tryagain)
                {
                    await SendAutoJFreqCommand().ConfigureAwait(false);
                }

                return;
            }

            // AutoEnabled is filled by parsing the query's reply, so it is read only after the
            // first send returned without throwing.
            if (!cmd.AutoEnabled)
            {
                var disableAuto = new JFreqCommand(",0") { FailSilently = true, Timeout = new TimeSpan(0, 0, 0, 5) };
                try
                {
                    var result = await this.SendCommand(disableAuto)
                        .ConfigureAwait(false);
                    this.Logger.Debug("JFREQ,0 command successfully completed, AUTO frequency now active");
                }
                catch (Exception ex)
                {
                    if (tryagain)
                    {
                        await SendAutoJFreqCommand().ConfigureAwait(false);
                    }

                    return;
                }
            }
            else
            {
                this.Logger.Debug("JFREQ reports AUTO frequency currently activated");
            }
        }

        /// <summary>
        /// Normalises the line ending before the base send: trailing newline characters are trimmed
        /// and CRLF is appended, so "JSAVE\n" and "JSAVE" both become "JSAVE\r\n".
        /// </summary>
        public override Task SendCommand(string command)
        {
            if (!command.EndsWith("\r\n"))
            {
                command = command.TrimEnd('\n') + "\r\n";
            }

            return base.SendCommand(command);
        }

        public async Task SendDisableAtlasDiagnosticOutput()
        {
            // Requests the D1 message at ReceiverUpdateRates.Zero; SendEnableAtlasDiagnosticOutput
            // sends the same message at One.
            var cmd = new JascCommand("D1", ReceiverUpdateRates.Zero);

            await this.SendCommand(cmd).ConfigureAwait(false);
        }

        /// <summary>
        /// Requires ActiveSubscription to be loaded; a null subscription makes the property access
        /// throw, which OnJascD1CommandActivationEvent catches and logs. With Atlas active, four
        /// steps run in order with 100 ms gaps: include the Atlas sources in JDIFFX, make sure
        /// frequency is on auto, select and save LBAND, and turn on D1 output. Without Atlas, only
        /// D1 output is turned off.
        /// </summary>
        public async Task SendEnableAtlasCommands()
        {
            if (ActiveSubscription.IsAtlasSubscriptionActive)
            {
                var jDiffXCommand = new JDiffXCommand(JDiffXCommandTypes.INCLUDE, JDiffXCommand.AtlasSources);
                await SendCommand(jDiffXCommand).ConfigureAwait(false);

                await Task.Delay(100).ConfigureAwait(false);

                await SendAutoJFreqCommand(true).ConfigureAwait(false);
                await Task.Delay(100).ConfigureAwait(false);

                var jDiffLbandSaveCommand = new JDiffCommand(",LBAND,SAVE");
                await SendCommand(jDiffLbandSaveCommand).ConfigureAwait(false);
                await Task.Delay(100).ConfigureAwait(false);

                await SendEnableAtlasDiagnosticOutput().ConfigureAwait(false);
            }
            else
            {
                await SendDisableAtlasDiagnosticOutput().ConfigureAwait(false);
            }
        }

        public async Task SendEnableAtlasDiagnosticOutput()
        {
            var cmd = new JascCommand("D1", ReceiverUpdateRates.One);
            await SendCommand(cmd).ConfigureAwait(false);
        }

        public void SendJascD1CommandActivationEvent()
        {
            JascD1CommandActivationEvent?.Invoke(this, EventArgs.Empty);
        }

        public void TogglePointCaptureVisibility()
        {
            TogglePointCaptureVisibilityEvent?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler TogglePointCaptureVisibilityEvent;

        /// <summary>
        /// Order matters. JBAUD goes out at the old rate, then the receiver is disabled (which also
        /// stops polling) and the data provider unsubscribed. After a 200 ms pause, BaudRateChanged
        /// carries the enum's numeric value to listeners.
        /// </summary>
        public async Task UpdateBaudRate(BaudRate newRate)
        {
            await SendCommand(HemisphereCommands.JBaud.AtRate(newRate)).ConfigureAwait(false);
            await Disable().ConfigureAwait(false);

            if (this.DataProvider != null)
            {
                this.UnsubscribeDataProvider(this.DataProvider);
            }

            await Task.Delay(200).ConfigureAwait(false);
            RaiseBaudRateChanged((int) newRate);
        }

        /// <summary>
        /// Only PORTB gets a baud rate configuration, added once; PORTA and PORTU have any existing
        /// one removed, and any other value throws.
        /// </summary>
        public void UpdateConfigurations(Port portToUse)
        {
            switch (portToUse)
            {
                case Port.PORTA:
                    this.EnsureBaudRateConfigurationRemoved();
                    break;
                case Port.PORTB:
                    if (!this.HasConfiguration(HemisphereConfigurations.BaudRate))
                    {
                        this.Register(new BuadRateConfiguration());
                    }

                    break;
                case Port.PORTU:
                    this.EnsureBaudRateConfigurationRemoved();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(portToUse), portToUse, null);
            }
        }

        /// <summary>
        /// The base disposes first. Only explicit disposal stops the poller and detaches handlers;
        /// the finalizer path returns early.
        /// </summary>
        protected override async ValueTask DisposeAsync(bool disposing)
        {
            await base.DisposeAsync(disposing);
            if (!disposing)
            {
                return;
            }

            await InternalDisposeAsync();
        }

        /// <summary>
        /// The synchronous path can't await the poller, so it cancels the token and spin-waits up
        /// to two seconds for IsPollingCorrectionSource to drop before detaching handlers.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposing)
            {
                return;
            }

            this.InternalDispose();
        }

        private async Task InternalDisposeAsync()
        {
            await DisableCorrectionSourcePolling();
            SharedDispose();
        }

        /// <summary>
        /// The token source is read directly because DisableCorrectionSourcePolling isn't awaited
        /// here; the field is left for the async path.
        /// </summary>
        private void InternalDispose()
        {
            _correctionSourcePollingCancellationTokenSource?.Cancel();
            SpinWait.SpinUntil(() => !IsPollingCorrectionSource, TimeSpan.FromSeconds(2));
            SharedDispose();
        }

        /// <summary>
        /// Detaches the handlers wired in the constructor and drops a live NTRIP connection, so the
        /// controller stops calling back into a disposed receiver.
        /// </summary>
        private void SharedDispose()
        {
            if (NtripController != null)
            {
                NtripController.StateChanged -= this.OnNtripControllerStateChanged;

                if (NtripController.Connected)
                {
                    NtripController.Disconnect();
                }
            }

            this.JascD1CommandActivationEvent -= this.OnJascD1CommandActivationEvent;
            this.CorrectionSourceChange -= this.OnCorrectionSourceChange;
        }

        /// <summary>
        /// Extra command timeout, applied only to serial providers: 10 s whenever NTRIP is
        /// connected, and 500 ms when the baud rate is unknown (0 or less). Up to 4800 baud it is
        /// 12 s while detecting with more than one unit of detection data, 4 s with less, and 25 s
        /// outside detection. From 4801 to 9600 baud the same cases give 6 s, 2.5 s and 10 s.
        /// Faster links and non-serial providers get zero. Example: 9600 baud, detecting, nothing
        /// received gives 2.5 s.
        /// </summary>
        protected override TimeSpan GetTimeoutOffset()
        {
            var serialDataProvider = DataProvider as SerialPortGnssDataProvider;
            if (serialDataProvider != null)
            {
                if (this.NtripController != null && this.NtripController.Connected)
                {
                    return TimeSpan.FromSeconds(10);
                }

                if (serialDataProvider.BaudRate <= 0)
                {
                    return TimeSpan.FromMilliseconds(500);
                }

                if (serialDataProvider.BaudRate <= 4800)
                {
                    if (IsDetecting)
                    {
                        if (TotalDetectionDataReceived > 1)
                        {
                            return TimeSpan.FromSeconds(12);
                        }
                        else
                        {
                            return TimeSpan.FromSeconds(4);
                        }
                    }
                    else // not detecting
                    {
                        return TimeSpan.FromSeconds(25);
                    }
                }
                else if (serialDataProvider.BaudRate <= 9600)
                {
                    if (IsDetecting)
                    {
                        if (TotalDetectionDataReceived > 1)
                        {
                            return TimeSpan.FromSeconds(6);
                        }
                        else
                        {
                            return TimeSpan.FromSeconds(2.5);
                        }
                    }
                    else // not detecting
                    {
                        return TimeSpan.FromSeconds(10);
                    }
                }
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        /// Any completed command with id JI replaces the cached receiver info, whichever method
        /// sent it; the cast relies on JI commands being ReceiverInfoCommand instances. The reply
        /// text is copied onto the result for callers.
        /// </summary>
        protected override void OnCommandCompleted(ReceiverCommand command, ReceiverReplyArgs args,
            DeviceCommandResult result)
        {
            base.OnCommandCompleted(command, args, result);

            if (command.CommandId == "JI")
            {
                this._receiverInfo = (ReceiverInfoCommand) command;
            }

            result.Response = command.ResponseString;
        }

        /// <summary>
        /// Keeps the NTRIP controller pointed at the current provider so corrections are written to
        /// the active link.
        /// </summary>
        protected override void OnDataProviderChanged(IGnssDataProvider previous, IGnssDataProvider value)
        {
            base.OnDataProviderChanged(previous, value);
            this.InvalidateNtripDataProvider();
        }

        /// <summary>
        /// Initialises only on success. The attempt counter is reset either way, so the next
        /// detection again gets its one retry.
        /// </summary>
        protected override async Task<bool> OnDetectionCompleted()
        {
            if (this.DetectionSuccessful)
            {
                this.Logger.Info("Hemisphere receiver detected.");
                await Initialize();
            }

            this._attempt = 0;
            return this.DetectionSuccessful;
        }

        /// <summary>
        /// The order is required. Receiver info is fetched only when detection didn't already
        /// supply it, because RegisterConfigurations reads InfoCommand.GpsEngine. Subscription,
        /// receiver info and SBAS mode are read next. The model query runs only for the DF5r
        /// engine. Polling starts last, and EnableCorrectionSourcePolling replaces any poller
        /// already running.
        /// </summary>
        protected async Task Initialize()
        {
            this.Logger.Info("Retrieving Hemisphere configuration");

            if (this.InfoCommand == null)
            {
                await GetReceiverInfo().ConfigureAwait(false);
            }

            await RegisterConfigurations().ConfigureAwait(false);
            await RetrieveJkShowSubscriptionInfo().ConfigureAwait(false);
            await RetrieveReceiverInfo().ConfigureAwait(false);
            await RetrieveSbasCorrectionMode().ConfigureAwait(false);

            var cmd = new JNmeaCommand(",BDSOFFSET,200") { FailSilently = true };
            await this.SendCommandWithSilentFailure(cmd).ConfigureAwait(false);

            if (this.InfoCommand?.GpsEngine == GpsEngine.DF5r)
            {
                // A failure keeps GeodeModel at its default text, which ReceiverModel then
                // returns.
                var modelCommand = new ConfigCommand("MODEL", null);
                try
                {
                    await this.SendCommand(modelCommand);
                    this.GeodeModel = modelCommand.Value;
                }
                catch (Exception ex)
                {
                    this.Logger.Warn("Failed to retrieve geode model", ex);
                }
            }

            await this.EnableCorrectionSourcePolling();
        }

        /// <summary>
        /// Uses a four-second timeout and doesn't catch, so a failed query reaches
        /// OnDetectionStart's retry or Initialize's caller. Engines other than DF5r get the
        /// resource receiver name instead of "Hemisphere". InfoCommand is assigned only after the
        /// send succeeds.
        /// </summary>
        private async Task GetReceiverInfo()
        {
            JtCommand infoCommand = HemisphereCommands.JtCommand;
            infoCommand.Timeout = TimeSpan.FromMilliseconds(4000);

            var result = await this.SendCommand(infoCommand).ConfigureAwait(false);
            if (infoCommand.GpsEngine != GpsEngine.DF5r)
            {
                _receiverName = Resources.GeodeReceiverName;
            }

            this.InfoCommand = infoCommand;
        }

        /// <summary>
        /// Allows one retry. The first failure raises _attempt to 1 and recurses; a second failure
        /// finds _attempt nonzero and falls out, leaving DetectionSuccessful unset. On serial links
        /// the retry is skipped when no detection data arrived and GetTimeoutOffset reports a
        /// nonzero offset, since a second wait there would only slow detection.
        /// </summary>
        protected override async Task OnDetectionStart(IGnssDataProvider dataProvider)
        {
            try
            {
                await GetReceiverInfo().ConfigureAwait(false);

                this.DetectionSuccessful = true;
                this.Logger.InfoFormatted("Detected hemisphere receiver: {0}:{1}", this.InfoCommand.GpsEngine,
                    this.InfoCommand.GpsMode);
                SignalDetectionResponseReceived();
            }
            catch (Exception ex)
            {
                if (this._attempt == 0)
                {
                    this._attempt++;

                    if (dataProvider is SerialPortGnssDataProvider && this.TotalDetectionDataReceived == 0 &&
                        this.GetTimeoutOffset() > TimeSpan.Zero)
                    {
                        this.Logger.Warn(
                            "No data was received on the serial port so a 2nd attempt will be skipped to speed up detection");
                        return;
                    }

                    // try one more time in case there was a delay
                    this.Logger.Warn("First attempt failed in detecting hemisphere data");
                    await OnDetectionStart(dataProvider).ConfigureAwait(false);
                }
            }
        }

        protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e)
        {
            return false;
        }

        /// <summary>
        /// When the active source is None nothing is stamped, so a reused position object keeps the
        /// label from its last stamped source.
        /// </summary>
        protected override void RaiseGnssPositionReceived(GnssPositionReceivedEventArgs e)
        {
            if (e?.Position != null && ActiveCorrectionSource != CorrectionSourceType.None)
            {
                var position = e.Position;
                // Always set from the current source, since the same position object is reused.
                position.CorrectionSource = this.ActiveCorrectionSource.ToString();
            }

            base.RaiseGnssPositionReceived(e);
        }

        /// <summary>
        /// These receivers actually send out binary data on the port to make it dificult to determine what they are.
        /// We are hacking in a way to determine if any received data is binary, and if so register a binary data handler
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        protected override async Task RaiseNmeaParseFailed(NmeaEventArgs args)
        {
            // Until the binary handler is registered, each failure picks one text to inspect. Raw
            // bytes decoded as UTF-8 are used when present; otherwise the first parsed NMEA string
            // is used. A failure with no raw bytes and an NMEA string lacking "BIN" goes straight
            // to the base handler.
            var hasData = !args.RawData.IsEmpty && args.RawData.Length > 0;

            // sometimes a nmea string is "parsed' but it's actually not a formal NMEA string but an error message or binary data
            if (!_binaryHandlerRegistered)
            {
                if (hasData || args.NmeaStrings != null && args.NmeaStrings.Count > 0)
                {
                    var dataString = ReadOnlyMemory<char>.Empty;

                    if (!hasData)
                    {
                        var firstMsg = args.NmeaStrings.FirstOrDefault();
                        if (firstMsg != null)
                        {
                            dataString = firstMsg.AsMemory();
                        }
                    }

                    if (dataString.IsEmpty || !dataString.Span.Contains("BIN".AsSpan(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (args.RawData.IsEmpty || args.RawData.Length == 0)
                        {
                            await base.RaiseNmeaParseFailed(args).ConfigureAwait(false);
                            return;
                        }

                        var str = Encoding.UTF8.GetString(args.RawData.ToArray(), 0, args.RawData.Length);
                        dataString = str.AsMemory();
                    }

                    // Matches "BIN" within one chunk, or "BIN" split across two chunks, for
                    // example a chunk ending "...B" followed by one starting "IN...".
                    if (dataString.Span.Contains("BIN".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                        (_possibleBinaryDataDetected &&
                         dataString.Span.StartsWith("IN".AsSpan(), StringComparison.OrdinalIgnoreCase)))
                    {
                        this.Logger.InfoFormatted("Detected binary data, adding binary data handler");
                        // The flag is set before the await so parse failures arriving while JBIN
                        // is in flight don't send it again.
                        this._binaryHandlerRegistered = true;
                        var defaultBinaryHandler = new JBinCommand(HemisphereBinaryMessages.Handler,
                            ReceiverUpdateRates.Zero);

                        try
                        {
                            await SendCommand(defaultBinaryHandler).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Failed to enable binary handler", ex);
                        }
                        finally
                        {
                            // add the \r\n that were taken out by the parser to deliver the full command for parsing
                            var sb = new StringBuilder(dataString.Length + "\r\n".Length);
                            sb.Append(dataString.Span.TrimEnd().ToString());
                            sb.Append("\r\n");
                            // Runs in finally, so the handler parses the text that triggered
                            // detection whether or not the send succeeded.
                            defaultBinaryHandler.TryParse(new ReceiverReplyArgs(sb.ToString(), TimeSpan.Zero, Logger));
                        }

                        // A chunk recognised as binary isn't passed on to the base parse-failure
                        // handling.
                        return;
                    }
                    else if (dataString.Span.EndsWith("B".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                             dataString.Span.EndsWith("BI".AsSpan(), StringComparison.OrdinalIgnoreCase))
                    {
                        // this will also catch NMEA starting with GNB but no rule yet to work around it
                        _possibleBinaryDataDetected = true;
                    }
                    else
                    {
                        // Any other chunk clears the flag, so the "IN" must arrive in the very
                        // next chunk.
                        _possibleBinaryDataDetected = false;
                    }
                }
            }

            // Once the handler is registered, every failure skips the scan and goes straight to
            // the base.
            await base.RaiseNmeaParseFailed(args).ConfigureAwait(false);
        }

        /// <summary>
        /// Enabling needs nothing extra. Disabling resets binary detection and the retry counter so
        /// the next connection detects again. Because this method is synchronous, the poller is
        /// stopped fire-and-forget, with failures handed to the logger.
        /// </summary>
        protected override void OnDataProviderEnabledChange(bool enabled)
        {
            base.OnDataProviderEnabledChange(enabled);
            if (enabled)
            {
                return;
            }

            _possibleBinaryDataDetected = false;
            this._binaryHandlerRegistered = false;
            this._attempt = 0;

            if (IsPollingCorrectionSource)
            {
                Task.Run(DisableCorrectionSourcePolling).DoNotAwait(this.Logger);
            }
        }

        /// <summary>
        /// Removes the baud rate configuration if registered; absent is a no-op.
        /// </summary>
        private void EnsureBaudRateConfigurationRemoved()
        {
            if (this.HasConfiguration(HemisphereConfigurations.BaudRate))
            {
                var baudRateConfiguration = this.GetConfiguration(HemisphereConfigurations.BaudRate);
                this.RemoveConfiguration(baudRateConfiguration);
            }
        }

        /// <summary>
        /// Reads the current Atlas limit, then picks a target by subscription tier in priority
        /// order. H10 gives 0.150 and H30 gives 0.400, each only while SubscriptionsExpirationDate
        /// is in the future; Basic gives 0.500 with no date check. Example: an unexpired
        /// subscription flagged both H10 and H30 takes the H10 branch. A change is sent only when
        /// IsUpdateNeeded reports the current setting differs. Each command follows a 100 ms pause,
        /// and the outer catch keeps every failure from reaching the caller.
        /// </summary>
        public async Task EnsureProperAtlasLimitConfigured(JkShowCommand activeSubscription)
        {
            try
            {
                var cmd = HemisphereCommands.JAtlasLimit("");
                cmd.FailSilently = true;
                await Task.Delay(100).ConfigureAwait(false);

                try
                {
                    // get current atlas limit to compare against
                    var result = await this.SendCommand(cmd).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    this.Logger.Debug("EnsureProperAtlasLimitConfigured: Get Atlas Limit failed", ex);
                    return;
                }

                this.Logger.Debug("EnsureProperAtlasLimitConfigured: checking if any change is needed - Option: " + cmd.Option + ", Threshold: " + cmd.Threshold);

                // configure limit based on current subscription(s)
                var changeLimitCmd = (JAtlasLimitCommand) null;
                if (activeSubscription.AllActive.HasFlag(SubscriptionFeatures.AtlasH10) &&
                    activeSubscription.SubscriptionsExpirationDate > DateTime.Now)
                {
                    this.Logger.Debug("EnsureProperAtlasLimitConfigured: Entered Atlas H10");
                    // H10, or H10 + GNSS+
                    if (cmd.IsUpdateNeeded("HORI", "0.150"))
                    {
                        changeLimitCmd = new JAtlasLimitCommand(",HORI,0.150,SAVE");
                    }
                }
                else if (activeSubscription.AllActive.HasFlag(SubscriptionFeatures.AtlasH30) &&
                         activeSubscription.SubscriptionsExpirationDate > DateTime.Now)
                {
                    this.Logger.Debug("EnsureProperAtlasLimitConfigured: Entered Atlas H30");
                    // H30, or H30 + GNSS+
                    if (cmd.IsUpdateNeeded("HORI", "0.400"))
                    {
                        changeLimitCmd = new JAtlasLimitCommand(",HORI,0.400,SAVE");
                    }
                }
                else if (activeSubscription.AllActive.HasFlag(SubscriptionFeatures.AtlasBasic))
                {
                    // Basic, or Basic + GNSS+
                    if (cmd.IsUpdateNeeded("HORI", "0.500"))
                    {
                        changeLimitCmd = new JAtlasLimitCommand(",HORI,0.500,SAVE");
                    }
                }

                if (changeLimitCmd != null)
                {
                    await Task.Delay(100).ConfigureAwait(false);

                    this.Logger.Debug("EnsureProperAtlasLimitConfigured: Sending command " +
                                      changeLimitCmd.AsciiCommand);
                    try
                    {
                        var result = await this.SendCommand(changeLimitCmd).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        this.Logger.Debug("EnsureProperAtlasLimitConfigured: Command failed:", ex);
                        // ignore, this is an optional command with silent failure
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("EnsureProperAtlasLimitConfigured: OUTER CATCH: ", ex);
            }
        }

        /// <summary>
        /// Tracks how long corrections matched the request and warns about a later drop. A
        /// timestamp starts when NTRIP corrections are applied, or when the active source is about
        /// to change to equal the requested one and that source is ATLAS or SBAS. It is called
        /// before ActiveCorrectionSource is updated, so that property still holds the previous
        /// source here.
        /// </summary>
        private void EvaluateCorrectionSourceUpdate(CorrectionSourceType newActive, CorrectionSourceType newRequested)
        {
            if (LastCorrectionMatchTimeStamp == null)
            {
                if (NtripController.State == NtripState.CorrectionsApplied || 
                    ((ActiveCorrectionSource != RequestedCorrectionSource) && (newActive == newRequested) && (newActive == CorrectionSourceType.ATLAS || newActive == CorrectionSourceType.SBAS)))
                {
                    LastCorrectionMatchTimeStamp = DateTime.Now;
                }
            }

            // Once stamped, the first poll with NTRIP not applied and active differing from
            // requested clears the stamp. A warning goes out only if the match had lasted over
            // five minutes: a mismatch six minutes after stamping warns, while one after three
            // minutes clears silently.
            if (LastCorrectionMatchTimeStamp != null && NtripController.State != NtripState.CorrectionsApplied && newActive != newRequested)
            {
                if (LastCorrectionMatchTimeStamp?.AddMinutes(5) < DateTime.Now)
                {
                    NotificationHelper.SendUser(this,
                        new NotificationArgs(
                            $"Previous correction source of {ActiveCorrectionSource} has changed to {newActive}",
                            "Corrections Source Changed", Severity.Warning));
                }

                LastCorrectionMatchTimeStamp = null;
            }
        }

        /// <summary>
        /// Hands the current DataProvider to the NTRIP controller so correction data goes out over
        /// the active link.
        /// </summary>
        private void InvalidateNtripDataProvider()
        {
            this.NtripController.UpdateDataProvider(this.DataProvider);
        }

        /// <summary>
        /// async void: exceptions from the commands are caught and logged here.
        /// </summary>
        private async void OnJascD1CommandActivationEvent(object sender, EventArgs e)
        {
            try
            {
                await SendEnableAtlasCommands();
            }
            catch (Exception ex)
            {
                this.Logger.Error("Failed to send Atlas commands", ex);
            }
        }

        /// <summary>
        /// Full registration happens only when no configurations exist yet; later calls only
        /// revisit the baud rate entry. DF5r engines get a correction configuration, refreshed
        /// before it is registered, and subscription group 3. Other engines set PreferredCorrection
        /// to None. The battery entry is registered only when the BAT query succeeds.
        /// </summary>
        private async Task RegisterConfigurations()
        {
            bool firstRegister = false;

            if (this.Configurations == null || this.TotalConfigurations == 0)
            {
                firstRegister = true;
                this.RegisterGroup(HemisphereConfigurationGroups.Advanced, Resources.AdvancedConfigGroup);

                this.Register(new NmeaTalkerConfiguration());
                this.Register(new NmeaStringsConfiguration());
                this.Register(new NmeaPrecisionConfiguration(), HemisphereConfigurationGroups.Advanced);
                this.Register(new UpdateRateConfiguration());
                this.Register(new MaskAngleConfiguration(), HemisphereConfigurationGroups.Advanced);

                if (InfoCommand.GpsEngine == GpsEngine.DF5r)
                {
                    var correctionConfiguration = new CorrectionConfiguration(this);

                    // have to do it this way because no matter what we can't guarantee it will be refreshed before the register is complete
                    await correctionConfiguration.Refresh(this);
                    this.Register(correctionConfiguration, HemisphereConfigurationGroups.Advanced);
                }
                else
                {
                    PreferredCorrection = CorrectionOption.None;
                }

                this.Register(new SbasConfiguration(), HemisphereConfigurationGroups.Advanced);
                this.Register(new ModeConfiguration(), HemisphereConfigurationGroups.Advanced);
                if (InfoCommand.GpsEngine == GpsEngine.DF5r)
                {
                    this.RegisterGroup(3, "Manage Subscriptions");
                    this.Register(new HemisphereSubscriptionConfiguration(), 3);
                    this.Register(new HemisphereSubscriptionApplyCodeConfiguration(), 3);
                    this.Register(new HemisphereFeatureUpgradeConfiguration(this), 3);
                }

                var batteryCommand = new ConfigCommand("BAT", null);

                try
                {
                    var result = await this.SendCommand(batteryCommand).ConfigureAwait(false);

                    // battery level supported
                    this.Register(new BatteryReportConfiguration(), HemisphereConfigurationGroups.Advanced);
                }
                catch (Exception ex)
                {
                    this.Logger.Warn("Battery appears to not be supported", ex);
                }
            }
            else
            {
                Logger.Debug("Receiver configurations were registered previously");
            }

            var serialDataProvider = DataProvider as SerialPortGnssDataProvider;
            // JSHOW is fetched even over Bluetooth, which also fills ConnectedPort as a side
            // effect.
            var cmd = await this.GetValidActiveConfiguration().ConfigureAwait(false);
            if (serialDataProvider == null || !serialDataProvider.IsBluetooth)
            {
                if (!this.HasConfiguration(HemisphereConfigurations.BaudRate))
                {
                    // If port is already set, don't allow to change it
                    if (cmd?.GetThisPortName() != "PORTU")
                    {
                        this.Register(new BuadRateConfiguration());
                    }
                }
            }
            else
            {
                Logger.Debug("Not registering baud rate because the connection is via bluetooth");
            }

            // The reset entry and the NTRIP configurations are added once, on the call that did
            // the first registration.
            if (firstRegister)
            {
                this.Register(new ResetReceiverConfiguration(), HemisphereConfigurationGroups.Advanced);
                this.NtripController.RegisterReceiverConfigurations(this);
            }
        }

        /// <summary>
        /// Queries the current SBAS mode, caches it and raises SbasCorrectionModeChanged even when
        /// the mode didn't change; failures are logged as warnings.
        /// </summary>
        private async Task RetrieveSbasCorrectionMode()
        {
            try
            {
                JWaasPrnCommand cmd = HemisphereCommands.JWaasPrn;
                var result = await this.SendCommand(cmd)
                    .ConfigureAwait(false);

                _sbasCorrectionMode = cmd.Mode;
                this.SbasCorrectionModeChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                this.Logger.Warn("Failed to get sbas correction mode", ex);
            }
        }

        /// <summary>
        /// Called by the poller every two seconds. While other commands are pending (JBIN0 and JI
        /// handlers don't count), it waits 250 ms and skips the poll rather than interleave JDIFF
        /// with them. Otherwise it sends JDIFF and lets NTRIP state override the requested source:
        /// Connecting or Disconnected gives NTRIP_CONNECTING, and CorrectionsApplied gives NTRIP. A
        /// null controller keeps the receiver's value. Both sources are compared in
        /// EvaluateCorrectionSourceUpdate before being stored.
        /// </summary>
        public async Task UpdateCorrectionSource(CancellationToken cancellationToken = default)
        {
            var diffCommand = HemisphereCommands.JDiffCommand;
            diffCommand.FailSilently = true;
            var hasCommands = this.CommandList.FindMatchingHandlers(x => x.CommandId != "JBIN0" && x.CommandId != "JI").Any();
            if (hasCommands)
            {
                // delay the extra processing in case we catch the NMEA GSA sentence and we're trying to send
                // JDIFF commands
                try
                {
                    await Task.Delay(250, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }

                return;
            }

            var result = await this.SendCommand(diffCommand)
                .ConfigureAwait(false);

            CorrectionSourceType requested = diffCommand.RequestedCorrectionSource;
            CorrectionSourceType active = diffCommand.ActiveCorrectionSource;

            if (this.NtripController?.State == NtripState.Connecting ||
                this.NtripController?.State == NtripState.Disconnected)
            {
                requested = CorrectionSourceType.NTRIP_CONNECTING;
            }
            else if (this.NtripController?.State == NtripState.CorrectionsApplied)
            {
                requested = CorrectionSourceType.NTRIP;
            }

            EvaluateCorrectionSourceUpdate(active, requested);

            ActiveCorrectionSource = active;
            RequestedCorrectionSource = requested;
        }


        /// <summary>
        /// Fires on every CorrectionSourceChange, including NTRIP-related changes of the requested
        /// source. It reapplies the Atlas limit when Atlas is active and a subscription is loaded;
        /// that method catches its own exceptions, so nothing escapes this async void handler.
        /// </summary>
        private async void OnCorrectionSourceChange(object sender, EventArgs e)
        {
            if (ActiveCorrectionSource == CorrectionSourceType.ATLAS && ActiveSubscription != null)
            {
                await EnsureProperAtlasLimitConfigured(ActiveSubscription).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Set and cleared only by EvaluateCorrectionSourceUpdate; null means no matching period is
        /// being timed.
        /// </summary>
        public DateTime? LastCorrectionMatchTimeStamp { get; set; }

        /// <summary>
        /// True while the poll loop body runs; the loop's finally and
        /// DisableCorrectionSourcePolling both clear it.
        /// </summary>
        public bool IsPollingCorrectionSource { get; private set; }
        /// <summary>
        /// Stops any previous poller first so only one loop runs. A send timeout or IO error counts
        /// as a failed poll; any other exception or a success resets the count. With
        /// DisconnectOnJDIFFTimeout set, the fifth consecutive failure raises
        /// DisconnectedForJDIFFTimeout, disables the receiver and ends the loop. Because the check
        /// uses ==, a count already past five while the flag was off won't trigger it later. After
        /// launching, the method waits up to two seconds for the worker to report it is running.
        /// </summary>
        public async Task EnableCorrectionSourcePolling()
        {
            await DisableCorrectionSourcePolling();

            _correctionSourcePollingCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _correctionSourcePollingCancellationTokenSource.Token;
            _correctionTask = Task.Run(async () =>
            {
                try
                {
                    this.IsPollingCorrectionSource = true;
                    this.Logger.Info("Starting JDIFF correction source polling");
                    int consecutiveTimeouts = 0;
                    bool jdiffTimedOut = false;
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            jdiffTimedOut = false;
                            await UpdateCorrectionSource(cancellationToken);
                        }
                        catch (TimeoutException)
                        {
                            jdiffTimedOut = true;
                            Logger.Debug("Timeout waiting for polled JDIFF response");
                        }
                        catch (System.IO.IOException)
                        {
                            jdiffTimedOut = true;
                            Logger.Debug("Failed to send polled JDIFF command");
                        }
                        catch (Exception e)
                        {
                            Logger.Debug("Failed to poll correction source", e);
                        }

                        if (jdiffTimedOut)
                        {
                            consecutiveTimeouts++;
                            if (consecutiveTimeouts == JDIFFTimeoutCountForDisconnect && DisconnectOnJDIFFTimeout)
                            {
                                DisconnectedForJDIFFTimeout?.Invoke(this, EventArgs.Empty);
                                // Passes false because this code runs on the polling task itself;
                                // the break then ends the loop.
                                await DisableInternal(false);
                                break;
                            }
                        }
                        else
                        {
                            consecutiveTimeouts = 0;
                        }

                        try
                        {
                            // A cancelled delay is swallowed so the loop condition, not an
                            // exception, ends the loop.
                            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                    Logger.Info("Exited JDIFF correction poller");
                }
                finally
                {
                    this.IsPollingCorrectionSource = false;
                }
            }, cancellationToken);

            try
            {
                using var timeoutCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                using var combinedCancellationTokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token,
                        cancellationToken);

                // Either a false result or an exception from this wait tears the new poller down,
                // so a worker that never started isn't left half set up.
                var pollingWorkerStarted = await AsyncSpinWait.SpinUntil(() => this.IsPollingCorrectionSource,
                    combinedCancellationTokenSource.Token);

                if (!pollingWorkerStarted)
                {
                    await this.DisableCorrectionSourcePolling();
                }
            }
            catch (Exception)
            {
                await this.DisableCorrectionSourcePolling();
            }
        }

        /// <summary>
        /// The fields are cleared before any await, so a concurrent Enable installs fresh ones and
        /// a second Disable finds nothing to stop. It cancels, waits up to five seconds for the
        /// loop, and in finally disposes the token source and clears the running flag.
        /// </summary>
        public async Task DisableCorrectionSourcePolling()
        {
            var task = _correctionTask;
            var cancelTokenSource = _correctionSourcePollingCancellationTokenSource;

            _correctionTask = null;
            _correctionSourcePollingCancellationTokenSource = null;

            if (task != null)
            {
                try
                {
                    cancelTokenSource?.Cancel();
                    await task.WithTimeout(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to stop correction source poller");
                }
                finally
                {
                    Logger.Debug("Correction source polling has been disabled");
                    cancelTokenSource?.Dispose();
                    this.IsPollingCorrectionSource = false;
                }
            }
        }

        /// <summary>
        /// CorrectionSourceChange fires only when the value actually changes.
        /// </summary>
        public CorrectionSourceType ActiveCorrectionSource
        {
            get { return _activeCorrectionSource; }
            set
            {
                if (_activeCorrectionSource != value)
                {
                    _activeCorrectionSource = value;
                    CorrectionSourceChange?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public JkShowCommand ActiveSubscription => this._activeSubscription;

        public CaptureDataStream CaptureDataStream { get; set; }

        public Port? ConnectedPort { get; private set; }

        public CorrectionSourceType DifferentialCorrectionMode => this.ActiveCorrectionSource;

        public int GeodeSerialNumber { get; set; }
        public string GeodeModel { get; set; } = "NotRetreived";

        public JtCommand InfoCommand { get; set; }

        /// <summary>
        /// True when the connected port isn't known yet; otherwise true only if the port being
        /// configured is the connected one.
        /// </summary>
        public bool IsConfiguringConnectedPort
        {
            get
            {
                if (this.ConnectedPort != null)
                {
                    return this.PortToConfigure == this.ConnectedPort.Value;
                }

                return true;
            }
        }

        public Port PortToConfigure { get; set; }

        public ReceiverInfoCommand ReceiverInfo => this._receiverInfo;

        public override string ReceiverModel => this.GeodeModel;

        public override string ReceiverName => this._receiverName;

        /// <summary>
        /// Every change raises RequestedCorrectionSourceChanged. CorrectionSourceChange is raised
        /// as well when moving to or from NTRIP or NTRIP_CONNECTING. SBAS to NTRIP_CONNECTING and
        /// NTRIP to ATLAS fire both events; SBAS to ATLAS fires only the first.
        /// </summary>
        public CorrectionSourceType RequestedCorrectionSource
        {
            get { return _requestedCorrectionSource; }
            private set
            {
                if (_requestedCorrectionSource != value)
                {
                    var prevRequestedActiveValue = _requestedCorrectionSource == CorrectionSourceType.NTRIP_CONNECTING ||
                                                   _requestedCorrectionSource == CorrectionSourceType.NTRIP;

                    _requestedCorrectionSource = value;
                    RequestedCorrectionSourceChanged?.Invoke(this, EventArgs.Empty);

                    if (value == CorrectionSourceType.NTRIP_CONNECTING ||
                        value == CorrectionSourceType.NTRIP || prevRequestedActiveValue)
                    {
                        CorrectionSourceChange?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }

        public event EventHandler RequestedCorrectionSourceChanged;

        /// <summary>
        /// Status bar should always show requested correction (set as part of JDIFF command after validated command is sent)
        ///  Receiver options should show actual active/applied correction (this is what will be used for nav solution
        ///  based on firmware rules, not necessarily what user requested)
        /// </summary>
        public CorrectionOption PreferredCorrection
        {
            get { return _preferredCorrection; }
            internal set
            {
                if (_preferredCorrection == value)
                {
                    return;
                }

                _preferredCorrection = value;
                this.PreferredCorrectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler PreferredCorrectionChanged;
        public event EventHandler ActiveCorrectionSourceChanged
        {
            add => this.CorrectionSourceChange += value;
            remove => this.CorrectionSourceChange -= value;
        }


        /// <summary>
        /// Base Correction Mode - the default mode that SBAS/QZSS will enable automatically
        /// </summary>
        public SBAS SbasCorrectionMode => _sbasCorrectionMode ?? SBAS.None;

        /// <summary>
        /// This is not the actual update rate of the receiver, this is the one that was sent to the receiver in the configurations (not ReceiverUpdateRate)
        /// </summary>
        public ReceiverUpdateRates TargetUpdateRate { get; protected internal set; } = ReceiverUpdateRates.One;

        /// <summary>
        /// Raised by the poller just before it disables the receiver after repeated JDIFF failures.
        /// </summary>
        public event EventHandler DisconnectedForJDIFFTimeout;
        public bool DisconnectOnJDIFFTimeout { get; set; }


        /// <summary>
        /// Cached JSHOW command; GetValidActiveConfiguration reuses it until
        /// ExpireActiveConfiguration marks it expired.
        /// </summary>
        private JshowCommand _activeConfiguration;
        private CorrectionSourceType _activeCorrectionSource;
        private JkShowCommand _activeSubscription;
        /// <summary>
        /// Detection retry counter, 0 or 1; reset after detection completes and when the provider
        /// is disabled.
        /// </summary>
        private int _attempt;
        /// <summary>
        /// Set once binary output is detected; while set, parse failures skip the binary scan.
        /// </summary>
        private bool _binaryHandlerRegistered;
        /// <summary>
        /// Set when a chunk ended in "B" or "BI", so a following "IN" completes a split "BIN".
        /// </summary>
        private bool _possibleBinaryDataDetected;
        private ReceiverInfoCommand _receiverInfo;
        private CorrectionSourceType _requestedCorrectionSource;
        /// <summary>
        /// Null until the first SBAS read succeeds; SbasCorrectionMode then reports None.
        /// </summary>
        private SBAS? _sbasCorrectionMode;
        /// <summary>
        /// When true, the next successful subscription fetch skips the near-expiration notice and
        /// clears the flag.
        /// </summary>
        public bool ForceActiveSubscriptionRefresh;
        private bool _isRetrievingJkShowSubscriptionInfo;
        private Task _correctionTask;
        private CancellationTokenSource _correctionSourcePollingCancellationTokenSource;
        private CorrectionOption _preferredCorrection;

        private string _receiverName = "Hemisphere";
        /// <summary>
        /// Five consecutive failed polls, each followed by a two-second delay, trigger the optional
        /// disconnect.
        /// </summary>
        private const int JDIFFTimeoutCountForDisconnect = 5;

        /// <summary>
        /// NtripController is used right after the base constructor, so it must already be set
        /// there. The handlers wired here are detached in SharedDispose, except the battery
        /// handler.
        /// </summary>
        public HemisphereReceiver(ILogger logger, ISocketProvider socketProvider) :
            base(logger, null, socketProvider)
        {
            NtripController.StateChanged += this.OnNtripControllerStateChanged;
            this.DetectionTimeout = 1000;
            this.JascD1CommandActivationEvent += this.OnJascD1CommandActivationEvent;
            this.CorrectionSourceChange += this.OnCorrectionSourceChange;
            this.NmeaProcessor.BatteryInfoReceived += this.OnBatteryInfoReceived;
        }

        /// <summary>
        /// Ignored while the provider is disabled. For DF5r engines, the controller's move to
        /// Connecting sends "RTKFIXMODE,SUREFIX" through the silent-failure send.
        /// </summary>
        private async void OnNtripControllerStateChanged(object sender, EventArgs e)
        {
            if (!this.DataProvider.IsEnabled)
            {
                return;
            }

            if (InfoCommand.GpsEngine == GpsEngine.DF5r &&
                NtripController.State == NtripState.Connecting)
            {
                var cmd = new JPhoenixCommand("RTKFIXMODE,SUREFIX");
                await this.SendCommandWithSilentFailure(cmd).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reports without battery info are ignored, so LastBatteryInfo keeps the last real
        /// reading.
        /// </summary>
        private void OnBatteryInfoReceived(object sender, BatteryInfoReceivedEventArgs e)
        {
            if (e.BatteryInfo != null)
            {
                LastBatteryInfo = e.BatteryInfo;
            }
        }

        public BatteryInfo LastBatteryInfo { get; private set; }
    }
}
