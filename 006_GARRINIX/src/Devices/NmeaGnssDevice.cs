/*
 * Wraps an IGnssDataProvider and feeds its raw NMEA data to the inherited NmeaProcessor parsing
 * through an unbounded channel. Provider events call ProcessRawNmeaData, which borrows each item
 * into the channel. The ProcessRawStrings task drains the channel and calls ProcessDataReceived.
 * Enable subscribes to the provider, creates the channel, the parse task and a watchdog, then
 * enables the provider. Disable reverses those steps in a fixed order, so that the parse task
 * finishes before its cancellation source is disposed. The watchdog sets Status to NoData when
 * data stops arriving.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LorroMex.Logging;
using GARRINIX.Nmea;
using GARRINIX.Positioning;

namespace GARRINIX.Devices
{
    /// <summary>
    ///     A device class that uses an <see cref="IGnssDataProvider"/> to
    ///     provide NMEA data.
    /// </summary>
    public class NmeaGnssDevice : NmeaProcessor, INmeaGnssDevice
    {
        /// <summary>
        /// Shared by the parse task and the watchdog. StartParseThread replaces it on every enable,
        /// and InternalDisable cancels it, disposes it and sets it to null.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Updated on every received item, and read by LastReceiveTime and therefore by the
        /// watchdog. It keeps its last value after disabling.
        /// </summary>
        private GnssDataReceivedEventArgs? _lastReceivedData;
        private Task? _parseTask;
        /// <summary>
        /// Producer is ProcessRawNmeaData and consumer is ProcessRawStrings. It is null until the
        /// first StartParseThread, and after InternalDisable its writer is completed but the field
        /// is not cleared.
        /// </summary>
        private Channel<GnssDataReceivedEventArgs>? _receivedData;

        /// <summary>
        /// Initializes the instance with an <see cref="IGnssDataProvider"/>.
        /// </summary>
        public NmeaGnssDevice(IGnssDataProvider dataProvider, ILogger? logger) : base(logger)
        {
            DataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
            // Handlers are attached here and again by InternalEnable; InternalDisable detaches them.
            DataProvider.DataReceived += WhenDataIsReceived;
            DataProvider.Error += WhenErrorIsReceived;
            DataProvider.PulseReceived += WhenPulseReceieved;
            Logger = logger;
        }

        /// <summary>
        ///     Returns the duration of time since that last data from the <see cref="IGnssDataProvider"/> was received.
        /// </summary>
        public TimeSpan LastReceiveTime => _lastReceivedData?.ReceiveTimeElapsed ?? default;

        /// <summary>
        ///     Returns the <see cref="IGnssDataProvider" /> being used by this instance to receive NMEA data.
        /// </summary>
        public IGnssDataProvider DataProvider { get; }

        /// <inheritdoc/>
        public bool IsEnabled => DataProvider?.IsEnabled ?? false;

        /// <summary>
        /// Being already disabled is only logged, and InternalDisable still runs, so the provider's
        /// Disable is called again.
        /// </summary>
        public async Task Disable()
        {
            if (Status == GnssPositionStatus.Disabled)
            {
                Logger.Debug("NMEA device already appears disabled");
            }

            await InternalDisable();
        }

        /// <summary>
        ///     Starts the processing of data from the <see cref="NmeaGnssDevice.DataProvider"/>.
        /// </summary>
        /// <remarks>
        /// <para>
        /// If the <see cref="NmeaGnssDevice.DataProvider"/> is disabled invoking
        /// <see cref="NmeaGnssDevice.Enable"/>
        /// will also enable the <see cref="NmeaGnssDevice.DataProvider"/>.
        /// </para>
        /// </remarks>
        public async Task Enable(CancellationToken? cancellationToken = default)
        {
            if (Status != GnssPositionStatus.Disabled)
            {
                Logger.Warn($"Enabling NMEA processing. Current: {Status} {DataProvider}");
                // A device that is not Disabled and already has a parse task is left as it is.
                // Otherwise Status becomes Initializing, and the parse task switches it to NoData
                // once started.
                if (_parseTask != null)
                    return;
            }
            
            Status = GnssPositionStatus.Initializing;
            await InternalEnable(cancellationToken);
        }

        public override void ProcessRawNmeaData(GnssDataReceivedEventArgs e)
        {
            // Stored before routing, so the watchdog sees that data arrived even when the channel
            // write fails.
            _lastReceivedData = e;

            try
            {
                if (_receivedData != null)
                {
                    // The channel gets its own reference from Borrow, which the reader disposes
                    // through its using after processing. TryWrite on an unbounded channel returns
                    // false once the writer is completed, for example after InternalDisable, and
                    // that case falls through to the failure path below.
                    if (_receivedData.Writer.TryWrite(e.Borrow()))
                        return;
                }
                else
                {
                    var message = "NMEA parsing thread is not running and data is being received";
                    Logger.Error(message);
                    RaiseError(new GnssDeviceErrorEventArgs(
                        new InvalidOperationException(message),
                        IsEnabled)
                    );
                    // Without a channel, the data is still parsed, but synchronously on the thread
                    // that raised the provider event.
                    ProcessDataReceived(e);
                    return;
                }

                var failMessage = "Failed to write data to channel.";
                Logger.Warn(failMessage);
                // The parse-failed event gets a further borrowed reference, released when the
                // using block ends. The data is then parsed inline so it is not lost.
                using (var nmeaEvent = new NmeaEventArgs(e.Borrow()))
                {
                    RaiseNmeaParseFailed(nmeaEvent);
                    RaiseError(new GnssDeviceErrorEventArgs(new InvalidOperationException(failMessage)));
                }

                ProcessDataReceived(e);
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to process NMEA data", ex);
                RaiseError(new GnssDeviceErrorEventArgs(ex));
            }
        }

        protected virtual void WhenPulseReceieved(object? sender, EventArgs e)
        {
        }

        private void WhenDataIsReceived(object sender, GnssDataReceivedEventArgs e)
        {
            ProcessRawNmeaData(e);
        }

        protected virtual async Task InternalDisable()
        {
            // Detaching first stops new provider data from entering while the channel and the
            // parse task are being shut down.
            UnsubscribeDataProvider(DataProvider);

            Status = GnssPositionStatus.NoData;

            await DataProvider!.Disable()
                               .ConfigureAwait(false);

            // Cancelling ends the reader's pending wait, and completing the writer makes later
            // TryWrite calls fail instead of queuing data no one will read.
            _cancellationTokenSource?.Cancel();
            _receivedData?.Writer.TryComplete();

            if (_parseTask != null)
                await _parseTask.ConfigureAwait(false);

            // Disposed only after the parse task has finished, so the reader never touches a
            // disposed token. The watchdog exits on either cancellation or
            // ObjectDisposedException.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            Status = GnssPositionStatus.Disabled;
        }

        protected virtual async Task InternalEnable(CancellationToken? cancellationToken = default)
        {
            // InternalDisable detached the handlers, so they are attached again; detaching first
            // keeps them from being attached twice.
            UnsubscribeDataProvider(DataProvider);
            DataProvider.DataReceived += WhenDataIsReceived;
            DataProvider.Error += WhenErrorIsReceived;
            DataProvider.PulseReceived += WhenPulseReceieved;
            // The channel and the parse task exist before the provider is enabled, so the first
            // data it raises already has a consumer.
            StartParseThread();

            try
            {
                if (!DataProvider.IsEnabled)
                {
                    Logger.Debug($"Enabling {DataProvider.GetType().Name} to process NMEA");
                    await DataProvider.Enable(cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Cancellation is not reported as a device error. In both cases the partial enable
                // is rolled back by InternalDisable and the exception is rethrown to the caller.
                if (ex is not OperationCanceledException)
                {
                    Logger.Error("Failed to enable GNSS data provider", ex);
                    RaiseError(new GnssDeviceErrorEventArgs(ex, true));
                }

                await InternalDisable();
                throw;
            }
        }

        protected async Task ProcessRawStrings(CancellationToken token)
        {
            Logger.Info("Starting task to process raw NMEA strings.");
            // StartParseThread calls this method directly, so the code up to the first await runs
            // synchronously inside StartParseThread. Status therefore is already NoData when
            // InternalEnable continues.
            Status = GnssPositionStatus.NoData;

            try
            {
                while (true)
                {
                    try
                    {
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        Logger.Debug("NMEA string parsing cancelled.");
                        break;
                    }
                    catch (ObjectDisposedException ex)
                    {
                        Logger.Debug("An error occurred while parsing NMEA strings.", ex);
                        RaiseError(new GnssDeviceErrorEventArgs(ex, true));
                        break;
                    }

                    // When the token is cancelled, these awaits throw OperationCanceledException,
                    // which the outer catch turns into a normal end of the loop.
                    await _receivedData!.Reader.WaitToReadAsync(token).ConfigureAwait(false);
                    using var data = await _receivedData.Reader.ReadAsync(token).ConfigureAwait(false);

                    try
                    {
                        // A failure while parsing one item is reported without the second argument
                        // and does not stop the loop, so later items are still parsed.
                        ProcessDataReceived(data);
                    }
                    catch (Exception ex)
                    {
                        RaiseError(new GnssDeviceErrorEventArgs(ex));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Debug("NMEA string parsing cancelled.");
            }
            catch (Exception ex)
            {
                // Any other exception, such as a channel-closed error, ends the task and is
                // reported with the second argument true.
                Logger.Error("An unknown occurred while parsing NMEA strings.", ex);
                RaiseError(new GnssDeviceErrorEventArgs(ex, true));
            }
            finally
            {
                Logger.Info("Ending ProcessRawStrings task.");
            }
        }

        protected override async ValueTask DisposeAsync(bool disposing)
        {
            if (disposing)
            {
                // Disposal shuts the device down through the same path as Disable, including
                // awaiting the parse task.
                await InternalDisable().ConfigureAwait(false);
            }
        }

        private void StartParseThread()
        {
            Logger.Debug("Creating NMEA processing thread");
            var cancellationTokenSource = new CancellationTokenSource();
            _cancellationTokenSource = cancellationTokenSource;
            _receivedData = Channel.CreateUnbounded<GnssDataReceivedEventArgs>();
            // The task is not awaited here. It is kept so that InternalDisable can wait for it to
            // finish.
            _parseTask =  ProcessRawStrings(cancellationTokenSource.Token);
            StartWatchdog(cancellationTokenSource.Token);
        }

        /// <summary>
        /// Declared async void, so no caller awaits it. It runs until its token is cancelled or its
        /// source is disposed.
        /// </summary>
        private async void StartWatchdog(CancellationToken token)
        {
            while (true)
            {
                try
                {
                    if (token.IsCancellationRequested)
                        break;

                    await Task.Delay(2000, token).ConfigureAwait(false);

                    // With the last data received 2.5 s ago, TotalSeconds is 2.5 > 2 and Status
                    // becomes NoData. Before any data arrives, LastReceiveTime is zero and Status
                    // is left alone. The watchdog only ever lowers the status and never raises it.
                    if (LastReceiveTime.TotalSeconds > 2)
                        Status = GnssPositionStatus.NoData;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }

            Logger.Debug($"Exiting NMEA watchdog");
        }

        private void WhenErrorIsReceived(object sender, GnssDeviceErrorEventArgs e)
        {
            RaiseError(e);
        }

        private void UnsubscribeDataProvider(IGnssDataProvider? dataProvider)
        {
            // Null is tolerated, and removing handlers that are not attached has no effect, so
            // this can safely run before every subscribe.
            if (dataProvider != null)
            {
                dataProvider.DataReceived -= WhenDataIsReceived;
                dataProvider.Error -= WhenErrorIsReceived;
                dataProvider.PulseReceived -= WhenPulseReceieved;
            }
        }
    }
}
