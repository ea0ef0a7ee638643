/*
 * Turns raw byte chunks from a GNSS receiver into parsed NMEA sentences and publishes positions,
 * satellite info, battery info, fix-quality changes and diagnostic events. ProcessRawNmeaData
 * queues each chunk in a bounded channel, whose handler records one receive time per newline and
 * writes the bytes into a pipe. A background task reads the pipe, splits it into lines, checks
 * each checksum and passes valid sentences to ProcessRawNmeaString, which dispatches them by type.
 * Sentences collect in CurrentNmeaStringSet until a newer time stamp or a repeated sentence closes
 * the set, which ProcessPosition then turns into a position through ProcessStringSet. DisposeAsync
 * shuts down the channel, then the pipe writer, then the reader's token, in that order.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipelines;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorroMex;
using Galsanex;
using LorroMex.Logging;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using GARRINIX.Units;

namespace GARRINIX.Devices;

/// <summary>
/// Events raised while processing pipe data run on the background pipe-reading task, not on the
/// thread that called ProcessRawNmeaData.
/// </summary>
public class NmeaProcessor : INmeaProcessor, IGnssPositionProcessor, IAsyncDisposable
{
    /// <summary>
    /// Limit on the GSV, GSA and other-sentence lists in the current set; past it the whole set is
    /// cleared. It is also the remaining length past which an unterminated line whose first byte is
    /// above 127 is dropped.
    /// </summary>
    private const int MaxNmeaSentenceBufferSize = 64;

    /// <summary>
    /// Capacity of the incoming chunk channel. When it is full the oldest pending chunk is dropped,
    /// and its receive times go with it because they are queued only when the handler runs.
    /// </summary>
    private const int ArgsBufferMaxSize = 100;

    /// <summary>
    /// Longest run of bytes kept while waiting for a newline; beyond it the buffered data is
    /// reported as a parse failure and discarded.
    /// </summary>
    protected const int MaxBufferSize = 2048;

    private GnssSatelliteInfo _satelliteInfo = null!;

    private GnssPositionStatus _status;

    /// <summary>
    /// Sentences gathered for the epoch in progress; each handler adds to it and clears it after
    /// ProcessPosition closes the epoch.
    /// </summary>
    protected NmeaStringSet CurrentNmeaStringSet { get; } = new();

    /// <summary>
    /// Accumulates every processed set through Combine, and its ReceiveTime is the reference point
    /// for the fallback update-rate estimate.
    /// </summary>
    private readonly NmeaStringSet _lastStringSet = new();

    private readonly DataChannel<GnssDataReceivedEventArgs> _receivedDataChannel;

    /// <summary>
    /// Without a synchronization context, the reader's continuations resume on the thread pool and
    /// not on the creating thread's context.
    /// </summary>
    private readonly Pipe _rawDataPipe = new(new PipeOptions(useSynchronizationContext: false));

    private readonly CancellationTokenSource _rawDataPipeCancellationTokenSource = new();

    /// <summary>
    /// Filled by the channel handler, one entry per newline, and drained by ProcessBuffer, one
    /// entry per line, so each line is paired with the receive time of the chunk that completed it.
    /// </summary>
    private readonly ConcurrentQueue<DateTime> _receiveTimeQueue = new();

    public NmeaProcessor(ILogger logger)
    {
        Logger = logger;
        // The reader loop starts at construction. Its continuation runs on the default scheduler
        // with no token, so it always disposes the token source and logs a failure, even after
        // cancellation.
        _ = Task.Run(() => ProcessRawNmeaFromPipe(_rawDataPipe.Reader, _rawDataPipeCancellationTokenSource.Token), _rawDataPipeCancellationTokenSource.Token)
            .ContinueWith(t =>
        {
            _rawDataPipeCancellationTokenSource.Dispose();
            if (t.Exception is not null)
                logger.Error("An error occurred while processing raw nmea data", t.Exception);
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).DoNotAwait();

        // The channel handler runs once per queued chunk and feeds the pipe the background reader
        // consumes.
        _receivedDataChannel = DataChannel.CreateBoundedWithDropOldest<GnssDataReceivedEventArgs>(ArgsBufferMaxSize,
            async (args, token) =>
            {
                try
                {
                    if (token.IsCancellationRequested)
                        return;

                    // A chunk "$GPGGA...\r\n$GPRMC...\r\n" queues two copies of its receive time.
                    // A chunk with no newline queues none, so its partial line takes the time of
                    // the later chunk that ends it.
                    Enumerable.Range(0, CountLinesFeeds(args.Data.Span)).ForEach(_ => _receiveTimeQueue.Enqueue(args.ReceiveTime));

                    // Times are queued before the bytes are written, so the reader never sees a
                    // line whose time is still missing.
                    await _rawDataPipe.Writer.WriteAsync(args.Data).ConfigureAwait(false);

                }
                finally
                {
                    // The borrowed args are released even when cancellation skipped the write.
                    args.Dispose();
                }
            });
    }

    /// <summary>
    /// Gets or sets the actual estimated update rate of the GPS/GNSS reader, based on <see cref="NmeaStringGga"/> and <see cref="NmeaStringRmc"/> time stamps
    /// </summary>
    public ReceiverUpdateRates EstimatedUpdateRate
    {
        get;
        protected set;
    }

    public BatteryInfo? LastBatteryInfo { get; private set; }

    private DateTime? _lastLocalReceiveTime;

    /// <summary>
    /// Elapsed time since the last sentence was handled; TimeSpan.MaxValue until any sentence
    /// arrives.
    /// </summary>
    public TimeSpan LastReceiveTime => _lastLocalReceiveTime is { } received ? DateTime.UtcNow - received : TimeSpan.MaxValue;

    public int? NmeaPrecision
    {
        get;
        private set;
    }

    protected DateTime? LastTimeStamp
    {
        get;
        private set;
    }

    protected ILogger Logger { get; set; }

    /// <summary>
    /// The FixQuality of a received Nmea GGA sentence are applied to the subsequent Nmea messages' Fix type
    /// </summary>
    /// <value>The fix.</value>
    public FixQuality FixQuality
    {
        get;
        protected set;
    }

    public FixType FixType
    {
        get;
        protected set;
    }

    public GnssPosition Position
    {
        get;
        protected set;
    } = null!;

    public GnssSatelliteInfo SatelliteInfo
    {
        get => _satelliteInfo;
        protected set
        {
            // Unlike Status, every assignment raises the event, even when the same info is
            // assigned again.
            _satelliteInfo = value;

            RaiseGnssSatelliteInfoReceived(new GnssSatelliteInfoReceivedEventArgs(value));
        }
    }

    public GnssPositionStatus Status
    {
        get => _status;
        protected set
        {
            // Repeated assignments of the same status raise no event.
            if (_status == value)
                return;

            _status = value;

            RaiseGnssPositionStatusChanged(new GnssPositionStatusChangedEventArgs(value));
        }
    }

    public event EventHandler<AtlasDiagnosticInfoRecievedEventArgs>? AtlasDiagnosticInfoReceived;

    protected virtual void RaiseAtlasDiagnosticInfoReceived(AtlasDiagnosticInfoRecievedEventArgs args) => AtlasDiagnosticInfoReceived?.Invoke(this, args);

    /// <summary>
    /// Triggers after GGA is received, but before its payload is processed.
    /// </summary>
    public event EventHandler<NmeaGgaStringEventArgs>? GgaReceived;

    /// <summary>
    /// Occurs when a received NMEA sentence checksum fails.
    /// </summary>
    public event EventHandler<NmeaEventArgs>? NmeaChecksumFailed;

    /// <summary>
    /// Occurs when processing an NMEA sentence fails.
    /// </summary>
    public event EventHandler<NmeaEventArgs>? NmeaParseFailed;

    /// <summary>
    /// Occurs when any NMEA sentence is received.
    /// </summary>
    public event EventHandler<NmeaEventArgs>? NmeaReceived;

    /// <summary>
    /// Occurs when a device error is received.
    /// </summary>
    public event EventHandler<GnssDeviceErrorEventArgs>? Error;

    /// <summary>
    /// Public entry point: hands the chunk to the channel and returns without waiting for parsing.
    /// </summary>
    public virtual void ProcessRawNmeaData(GnssDataReceivedEventArgs e)
    {
        ProcessDataReceived(e);
    }

    public event EventHandler<GnssFixQualityChangedEventArgs>? GnssFixQualityChanged;

    public event EventHandler<GnssPositionReceivedEventArgs>? GnssPositionReceived;

    public event EventHandler<GnssPositionStatusChangedEventArgs>? GnssPositionStatusChanged;

    public event EventHandler<GnssSatelliteInfoReceivedEventArgs>? GnssSatelliteInfoReceived;

    public event EventHandler<BatteryInfoReceivedEventArgs>? BatteryInfoReceived;

    public virtual bool RaiseError(GnssDeviceErrorEventArgs args)
    {
        // Returns true only when a subscriber handled the error. Otherwise the exception, if any,
        // is just logged at debug level.
        var handler = Error;
        if (handler.IsNotNull())
        {
            handler(this, args);
            return true;
        }

        if (args.Exception.IsNotNull())
            Logger.Debug(args.Exception.Message, args.Exception);

        return false;
    }

    /// <summary>
    /// Triggers when NMEA data is received and parsed.
    /// </summary>
    public event EventHandler<NmeaEventArgs>? NmeaStringSetReceived;

    /// <summary>
    /// Parses the sentence and routes it to its type's handler. Each handler is virtual, so
    /// subclasses can change how a type is grouped or published.
    /// </summary>
    protected internal virtual void ProcessNmeaString(RawNmeaString rawNmeaString, DateTime localReceiveTime, DateTime? gpsTime)
    {
        if (!NmeaString.TryParseString(rawNmeaString, out var nmeaString))
        {
            // The failure args are disposed here once the event returns, so handlers must not keep
            // them.
            using var parseFailArgs = new NmeaEventArgs(rawNmeaString, gpsTime, localReceiveTime);
            RaiseNmeaParseFailed(parseFailArgs);
            return;
        }

        switch (nmeaString)
        {
            case NmeaStringGga gga:
                ProcessGgaData(gga, localReceiveTime);
                break;
            case NmeaStringGsa gsa:
                ProcessGsaData(gsa, localReceiveTime);
                break;
            case NmeaStringGsv gsv:
                ProcessGsvData(gsv, localReceiveTime);
                break;
            case NmeaStringGll gll:
                ProcessGllData(gll, localReceiveTime);
                break;
            case NmeaStringRmc rmc:
                ProcessRmcData(rmc, localReceiveTime);
                break;
            case NmeaStringVtg vtg:
                ProcessVtgData(vtg, localReceiveTime);
                break;
            case NmeaStringGbs gbs:
                ProcessGbsData(gbs, localReceiveTime);
                break;
            case NmeaStringGst gst:
                ProcessGstData(gst, localReceiveTime);
                break;
            case NmeaStringRre rre:
                ProcessRreData(rre, localReceiveTime);
                break;
            case NmeaStringGns gns:
                ProcessGnsData(gns, localReceiveTime);
                break;
            case NmeaStringPjsi pjsi:
                ProcessPjsiData(pjsi, localReceiveTime);
                break;
            case NmeaStringJascD1 jascD1:
                ProcessJascD1Data(jascD1, localReceiveTime);
                break;
            default:
                ProcessUnknownNmeaData(nmeaString, localReceiveTime);
                break;
        }
    }

    protected virtual void ProcessJascD1Data(NmeaStringJascD1 jascD1, DateTime localReceiveTime)
    {
        // Diagnostic sentences join the current set but never close it.
        CurrentNmeaStringSet.Add(jascD1, localReceiveTime);

        RaiseAtlasDiagnosticInfoReceived(new AtlasDiagnosticInfoRecievedEventArgs(jascD1));
    }

    protected internal virtual void ProcessRawNmeaString(RawNmeaString rawNmeaString, DateTime? receiveTime = null)
    {
        // When no receive time is supplied, the current UTC time is used, and the same value feeds
        // LastReceiveTime.
        var localReceiveTime = receiveTime ?? DateTime.UtcNow;
        DateTime? gpsTime;
        _lastLocalReceiveTime = localReceiveTime;

        if (NmeaString.TryGetTimeStamp(rawNmeaString, out var stamp))
        {
            if (LastTimeStamp.HasValue)
            {
                // Stamps 12:00:00.000 and 12:00:00.200 give a 200 ms delta for the rate estimate.
                // A zero or negative delta, from a repeated or out-of-order stamp, leaves the rate
                // unchanged but still moves LastTimeStamp.
                var timeStampDelta = stamp - LastTimeStamp.Value;
                if (timeStampDelta.TotalMilliseconds > 0)
                    EstimatedUpdateRate = timeStampDelta.TotalMilliseconds.FromMilliseconds();
            }
            LastTimeStamp = stamp;

            // Sentences without their own time stamp inherit the latest one seen, so NmeaReceived
            // still carries a receiver time.
            gpsTime = stamp;
        }
        else
            gpsTime = LastTimeStamp;

        // NmeaReceived fires before the sentence is parsed and routed. The args are disposed in
        // the finally block, so subscribers must copy anything they keep.
        var nmeaArgs = new NmeaEventArgs(rawNmeaString, gpsTime, localReceiveTime);
        try
        {
            RaiseNmeaReceived(nmeaArgs);

            ProcessNmeaString(rawNmeaString, localReceiveTime, gpsTime);
        }
        finally
        {
            nmeaArgs?.Dispose();
        }
    }

    /// <summary>
    /// Maps the GNS mode character to a fix quality; null or any unlisted character gives Invalid.
    /// </summary>
    protected static FixQuality GnsModeToFix(char? gnsGpsMode) => gnsGpsMode switch
    {
        'A' => FixQuality.GPS,/* Autonomous mode */
        'D' => FixQuality.DGPS,/* Differential mode*/
        'R' => FixQuality.RTK,/* Precise (no degradation, higher accuracy) */
        'F' => FixQuality.RTKFloat,/* Float RTK (has been known as Float RTK ) */
        'E' => FixQuality.DeadReckoning,
        'M' => FixQuality.Manual,
        'S' => FixQuality.Simulation,
        'P' => FixQuality.PPS,
        _ => FixQuality.Invalid,
    };

    protected virtual void RaiseGnssSatelliteInfoReceived(GnssSatelliteInfoReceivedEventArgs args) => GnssSatelliteInfoReceived?.Invoke(this, args);

    protected virtual void RaiseBatteryInfoReceived(BatteryInfoReceivedEventArgs args) => BatteryInfoReceived?.Invoke(this, args);

    protected virtual void RaiseGnssFixQualityChanged(GnssFixQualityChangedEventArgs args) => GnssFixQualityChanged?.Invoke(this, args);

    protected virtual void RaiseGnssPositionReceived(GnssPositionReceivedEventArgs args) => GnssPositionReceived?.Invoke(this, args);

    protected virtual void ProcessRreData(NmeaStringRre rre, DateTime localReceiveTime) => CurrentNmeaStringSet.Add(rre, localReceiveTime);

    protected virtual void ProcessUnknownNmeaData(NmeaString generic, DateTime localReceiveTime)
    {
        // An over-full other list clears the entire in-progress set, not just that list, and no
        // position is produced from it.
        if (CurrentNmeaStringSet.Other.Count > MaxNmeaSentenceBufferSize)
            CurrentNmeaStringSet.Clear();

        CurrentNmeaStringSet.AddOther(generic, localReceiveTime);
    }

    protected virtual void ProcessGbsData(NmeaStringGbs gbs, DateTime localReceiveTime)
    {
        // A time later than the set's time closes the set. When the set has no time yet, the
        // lifted comparison is false, so the first timed sentence only starts a set.
        if (gbs.UtcTime.HasValue && gbs.UtcTime > CurrentNmeaStringSet.TimeStamp)
        {
            ProcessPosition(CurrentNmeaStringSet);
            CurrentNmeaStringSet.Clear();
        }

        CurrentNmeaStringSet.Add(gbs, localReceiveTime);
    }

    protected virtual void ProcessGstData(NmeaStringGst gst, DateTime localReceiveTime)
    {
        // Same rule as GBS: only a strictly later time closes the set.
        if (gst.UtcTime.HasValue && gst.UtcTime > CurrentNmeaStringSet.TimeStamp)
        {
            ProcessPosition(CurrentNmeaStringSet);
            CurrentNmeaStringSet.Clear();
        }

        CurrentNmeaStringSet.Add(gst, localReceiveTime);
    }

    protected virtual void ProcessVtgData(NmeaStringVtg vtg, DateTime localReceiveTime) => CurrentNmeaStringSet.Add(vtg, localReceiveTime);

    protected virtual void ProcessRmcData(NmeaStringRmc rmc, DateTime localReceiveTime)
    {
        var processedUpcomingMessageSet = false;
        // A later RMC time closes the epoch before the new RMC is added.
        if (rmc.UtcTime.HasValue && rmc.UtcTime > CurrentNmeaStringSet.TimeStamp)
        {
            processedUpcomingMessageSet = true;
            ProcessPosition(CurrentNmeaStringSet);
            CurrentNmeaStringSet.Clear();
        }

        // we found a duplicate, process the ready message set
        if (CurrentNmeaStringSet.Rmc is not null)
        {
            // A second RMC in one set also closes it, but ProcessPosition is skipped when the
            // newer-time branch already ran. The set is cleared either way.
            if (!processedUpcomingMessageSet)
                ProcessPosition(CurrentNmeaStringSet);

            CurrentNmeaStringSet.Clear();
        }

        CurrentNmeaStringSet.Add(rmc, localReceiveTime);
    }

    protected virtual void ProcessGnsData(NmeaStringGns gns, DateTime localReceiveTime)
    {
        if (gns.UtcTime.HasValue && gns.UtcTime > CurrentNmeaStringSet.TimeStamp)
        {
            ProcessPosition(CurrentNmeaStringSet);
            CurrentNmeaStringSet.Clear();
        }

        CurrentNmeaStringSet.Add(gns, localReceiveTime);
    }

    protected virtual void ProcessPjsiData(NmeaStringPjsi pjsi, DateTime localReceiveTime)
    {
        CurrentNmeaStringSet.Add(pjsi, localReceiveTime);

        // Battery info is published as soon as the sentence arrives, independent of the position
        // epoch.
        LastBatteryInfo = new BatteryInfo(pjsi.BatteryPercentage, pjsi.BatteryStatus, pjsi.BatteryId, localReceiveTime);
        RaiseBatteryInfoReceived(new BatteryInfoReceivedEventArgs(LastBatteryInfo));
    }

    protected virtual void ProcessGllData(NmeaStringGll gll, DateTime localReceiveTime)
    {
        var processedUpcomingMessageSet = false;
        // Same rule as RMC: a later time closes the set. A GLL already in the set closes it only
        // when the time branch did not.
        if (gll.UtcTime.HasValue && gll.UtcTime > CurrentNmeaStringSet.TimeStamp)
        {
            processedUpcomingMessageSet = true;

            ProcessPosition(CurrentNmeaStringSet);

            CurrentNmeaStringSet.Clear();
        }

        // we found a duplicate, process the ready message set
        if (CurrentNmeaStringSet.Gll is not null && !processedUpcomingMessageSet)
        {
            ProcessPosition(CurrentNmeaStringSet);

            CurrentNmeaStringSet.Clear();
        }

        CurrentNmeaStringSet.Add(gll, localReceiveTime);
    }

    protected virtual void ProcessGsvData(NmeaStringGsv gsv, DateTime localReceiveTime)
    {
        // Clears an over-full set before checking for a repeat.
        if (CurrentNmeaStringSet.Gsv.Count > MaxNmeaSentenceBufferSize)
            CurrentNmeaStringSet.Clear();

        // A GSV with the same message number and talker as one already held means the satellite
        // cycle restarted.
        if (CurrentNmeaStringSet.Gsv.Any(s => s.MessageNumber == gsv.MessageNumber && s.RawString.GetComponents().Talker.SequenceEqual(gsv.RawString.GetComponents().Talker)))
        {
            // We've found a duplicate (ie: The GSV sentence numbers are starting over) so clear the buffer.
            var satInfo = new GnssSatelliteInfo(CurrentNmeaStringSet.Gsa, CurrentNmeaStringSet.Gsv);
            // Publishes the completed cycle from the GSA and GSV sentences gathered so far.
            SatelliteInfo = satInfo;

            // satellite info has no time stamp, so call process position to wrap up the NMEA string set, since this is the latest info sent by the reader
            //if reader doesn't support GGA/RMC/GNS isn't calculated (ie: JAVAD )
            if (!CurrentNmeaStringSet.TimeStamp.HasValue)
            {
                // A set with no time stamp has no timed sentence to close it, so the GSV restart
                // closes it instead.
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
            }
        }

        //always add the satellite to the received string set
        CurrentNmeaStringSet.AddOther(gsv, localReceiveTime);
    }

    protected virtual void ProcessGsaData(NmeaStringGsa gsa, DateTime localReceiveTime)
    {
        // we've found a duplicate
        if (CurrentNmeaStringSet.Gsa.Count > 1 && CurrentNmeaStringSet.Gsv.Count > 1 && (CurrentNmeaStringSet.Gga is null && CurrentNmeaStringSet.Rmc is null && CurrentNmeaStringSet.Gns is null || CurrentNmeaStringSet.Gsa.Count > 2))
        {
            // Publishes satellite info once there are at least two GSA and two GSV entries, and
            // either no GGA, RMC or GNS entry is held or more than two GSA entries have arrived.
            var satInfo = new GnssSatelliteInfo(CurrentNmeaStringSet.Gsa, CurrentNmeaStringSet.Gsv);
            SatelliteInfo = satInfo;

            // Without a time stamp the set is processed here but not cleared, so it keeps growing
            // until the size limit clears it.
            if (!CurrentNmeaStringSet.TimeStamp.HasValue)
                ProcessPosition(CurrentNmeaStringSet);
        }

        if (CurrentNmeaStringSet.Gsa.Count > MaxNmeaSentenceBufferSize)
            CurrentNmeaStringSet.Clear();

        //always add the satellite to the received string set
        CurrentNmeaStringSet.AddOther(gsa, localReceiveTime);
    }

    protected virtual void ProcessGgaData(NmeaStringGga gga, DateTime localReceiveTime)
    {
        // Counts the decimal digits in the latitude text: "4807.038" has its dot at index 4 and
        // length 8, so the precision is 8 - 4 - 1 = 3. A text with no dot, or a dot at index 0,
        // leaves the precision unchanged.
        var lastDecimalIndex = gga.Latitude.IndexOf('.');
        if (lastDecimalIndex > 0)
            NmeaPrecision = gga.Latitude.Length - lastDecimalIndex - 1;

        var processedUpcomingMessageSet = false;
        // As with RMC, a later time closes the current epoch first.
        if (gga.UtcTime.HasValue && gga.UtcTime > CurrentNmeaStringSet.TimeStamp)
        {
            processedUpcomingMessageSet = true;

            ProcessPosition(CurrentNmeaStringSet);

            CurrentNmeaStringSet.Clear();
        }

        // we found a duplicate, process the ready message set
        if (CurrentNmeaStringSet.Gga is not null && !processedUpcomingMessageSet)
        {
            ProcessPosition(CurrentNmeaStringSet);

            CurrentNmeaStringSet.Clear();
        }

        CurrentNmeaStringSet.Add(gga, localReceiveTime);

        // Raised after the GGA joins the set but before any position is built from it, which only
        // happens when a later sentence closes the set.
        RaiseGgaReceived(gga, localReceiveTime);
    }

    protected void RaiseGgaReceived(NmeaStringGga gga, DateTime localReceiveTime) => GgaReceived?.Invoke(this, new NmeaGgaStringEventArgs(gga, localReceiveTime));

    protected virtual GnssPosition? ProcessPosition(NmeaStringSet stringSet)
    {
        // The set event carries the set's own stamp, strings and receive time, and is disposed
        // when this method returns.
        using var nmeaArgs = new NmeaEventArgs(stringSet.TimeStamp, stringSet.AllStrings, stringSet.ReceiveTime);

        RaiseNmeaStringSetReceived(nmeaArgs);

        var position = ProcessStringSet(stringSet);

        // Returns early when the set gives no position, so an earlier one is kept. Otherwise
        // status becomes Ready.
        if (position is null)
            return null;

        Position = position!;

        Status = GnssPositionStatus.Ready;

        // Exceptions from position subscribers are logged and not rethrown, so a failing handler
        // cannot stop the reader loop.
        try
        {
            RaiseGnssPositionReceived(new GnssPositionReceivedEventArgs(position));
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message, ex);
        }

        return position;
    }

    /// <summary>
    /// Converts known NMEA sentence types to a GPS Position.
    /// </summary>
    protected virtual GnssPosition? ProcessStringSet(NmeaStringSet stringSet)
    {
        // compute receiver update rate
        if (EstimatedUpdateRate == ReceiverUpdateRates.Zero || LastTimeStamp is null)
        {
            //last time stamp is oldest stamp
            if (stringSet.ReceiveTime is not null && stringSet.ReceiveTime != _lastStringSet.ReceiveTime)
            {
                // A fallback estimate from local receive times, used only while no rate has been
                // found or no receiver time stamp exists. A set received 1000 ms after the
                // previous one gives 1000 ms as the input to the rate conversion.
                if (stringSet.ReceiveTime is not null && _lastStringSet.ReceiveTime is not null)
                {
                    var timeStampDelta = stringSet.ReceiveTime.Value - _lastStringSet.ReceiveTime.Value;
                    var rate = timeStampDelta.TotalMilliseconds.FromMilliseconds();

                    if (rate != EstimatedUpdateRate)
                    {
                        Logger.DebugFormatted("Estimated update rate changed from {0} to {1}", EstimatedUpdateRate, rate);
                        EstimatedUpdateRate = rate;
                    }
                }

            }
        }

        // Folds the incoming set into the running set and builds the position from the running
        // set, not from the incoming set alone.
        _lastStringSet.Combine(stringSet);

        stringSet = _lastStringSet;


        GnssPosition? position;
        DateTime? timeStamp;


        // Sources are tried in order GGA, RMC, GLL, GNS, and each of the first three needs a time.
        // Only GGA supplies altitude, converted to meters, along with geoid height, fix quality,
        // correction age and the satellite count.
        if (stringSet.Gga is { UtcTime: not null })
        {
            position = new GnssPosition(stringSet.Gga.UtcTime!.Value, stringSet.Gga.Latitude, stringSet.Gga.Longitude, stringSet.Gga.NorthSouthIndicator, stringSet.Gga.EastWestIndicator, stringSet.Gga.MslAltitudeUnits.ConvertToMeters(stringSet.Gga.MslAltitude))
            {
                GeoidHeight = stringSet.Gga.GeoidSeparation.HasValue ? stringSet.Gga.GeoidSeparationUnits.ConvertToMeters(stringSet.Gga.GeoidSeparation.Value) : null,
                FixQuality = stringSet.Gga.FixQuality,
                Accuracy = new GnssPositionAccuracy(),
                ReceiveTime = stringSet.ReceiveTime,
                CorrectionAge = stringSet.Gga.AgeOfDiffCorr,
            };

            if (stringSet.Gga.SatelitesUsed.HasValue)
                position.SatellitesInFix = stringSet.Gga.SatelitesUsed.Value;

            timeStamp = stringSet.Gga.UtcTime;
        }
        else if (stringSet.Rmc is { UtcTime: not null })
        {
            // RMC and GLL carry no altitude, so it is NaN.
            position = new GnssPosition(stringSet.Rmc.UtcTime!.Value, stringSet.Rmc.Latitude, stringSet.Rmc.Longitude, stringSet.Rmc.NorthSouthIndicator, stringSet.Rmc.EastWestIndicator, double.NaN)
            {
                Accuracy = new GnssPositionAccuracy(),
                ReceiveTime = stringSet.ReceiveTime,
            };

            timeStamp = stringSet.Rmc.UtcTime;
        }
        else if (stringSet.Gll is { UtcTime: not null })
        {
            position = new GnssPosition(stringSet.Gll.UtcTime!.Value, stringSet.Gll.Latitude, stringSet.Gll.Longitude, stringSet.Gll.NorthSouthIndicator, stringSet.Gll.EastWestIndicator, double.NaN)
            {
                Accuracy = new GnssPositionAccuracy(),
                ReceiveTime = stringSet.ReceiveTime,
            };

            timeStamp = stringSet.Gll.UtcTime;
        }
        else if (stringSet.Gns!.Count > 0 && stringSet.Gns.Count(s => !string.IsNullOrEmpty(s.Latitude) && s.RawString.GetComponents().Talker.SequenceEqual("GN".AsSpan())) > 0)
        {
            // Uses the first GNS sentence from the "GN" talker with a non-empty latitude. A
            // missing time falls back to the current UTC time, and the fix quality comes from the
            // mode character.
            var gns = stringSet.Gns.First(s => !string.IsNullOrEmpty(s.Latitude) && s.RawString.GetComponents().Talker.SequenceEqual("GN".AsSpan()));

            position = new GnssPosition(gns.UtcTime ?? DateTime.UtcNow, gns.Latitude, gns.Longitude, gns.NorthSouthIndicator, gns.EastWestIndicator, gns.AntennaAltitude ?? double.NaN)
            {
                FixQuality = GnsModeToFix(gns.GpsMode),
                Accuracy = new GnssPositionAccuracy(),
                ReceiveTime = stringSet.ReceiveTime
            };

            if (gns.SatsInPosition.HasValue)
                position.SatellitesInFix = gns.SatsInPosition.Value;

            timeStamp = gns.UtcTime;
        }
        else
        {
            // With no usable source there is no position, and only satellite info can be published
            // below.
            position = null;
            timeStamp = null;
        }

        // Sets LastTimeStamp only if it was never set, so the fallback rate check above stays
        // active until the first receiver time exists.
        LastTimeStamp ??= timeStamp;

        var raiseFixQualityChanged = false;

        if (position is not null)
        {
            position.PositionSourceType = PositionSourceType.ExternalGnssReceiver;

            // Starts from the current FixType, so a set with no GSA keeps the previous value.
            var lastFixType = FixType;

            FixQuality? lastFixQuality = null;

            if (stringSet.Rmc is not null)
            {
                position.Speed = new Speed { Knots = stringSet.Rmc.SpeedOverGround.GetValueOrDefault() };
                position.TrueHeading = stringSet.Rmc.CourseOverGround;
            }

            // VTG is a more precise data source for SOG, so if it exists, use that
            if (stringSet.Vtg is not null)
            {
                // VTG is applied after RMC, so its speed and headings replace RMC's when both are
                // present.
                position.Speed = new Speed { KilometersPerHour = stringSet.Vtg.MetricSpeed.GetValueOrDefault() };
                position.TrueHeading = stringSet.Vtg.TrueCourse;
                position.MagneticHeading = stringSet.Vtg.MagneticCourse;
            }

            if (stringSet.Gsa.Count > 0)
            {
                var csa = stringSet.Gsa[0];
                // Only the first GSA entry sets the accuracy and the fix type.
                position.Accuracy.UpdateFromGsa(csa);

                position.FixType = stringSet.Gsa[0].FixType;
                lastFixType = position.FixType;
            }

            // The accuracy updates run in the order GBS, RRE, GST after the GSA update.
            if (stringSet.Gbs is not null)
            {
                position.Accuracy.UpdateFromGbs(stringSet.Gbs);
            }

            if (stringSet.Rre is not null)
            {
                position.Accuracy.UpdateFromRre(stringSet.Rre);
            }

            if (stringSet.Gst is not null)
            {
                position.Accuracy.UpdateFromGst(stringSet.Gst);
            }

            if (stringSet.Gsa.Count > 0 ||
                stringSet.Gsv.Count > 0)
            {
                var satInfo = new GnssSatelliteInfo(stringSet.Gsa, stringSet.Gsv);

                // The satellite count only ever rises here: the larger of the source sentence's
                // count and the count in the satellite info is kept.
                if (position.SatellitesInFix < satInfo.SatellitesInFix.Count)
                    position.SatellitesInFix = satInfo.SatellitesInFix.Count;

                SatelliteInfo = satInfo;
            }

            if (stringSet.Gga is not null)
            {
                // Fix quality comes only from GGA; the quality a GNS gives the position is not
                // copied to the FixQuality property.
                lastFixQuality = stringSet.Gga.FixQuality;
            }

            // If FixType was 3D and the first GSA reports 2D, the event is raised. A differing GGA
            // quality also raises it, but a set without GGA never does through quality alone.
            raiseFixQualityChanged = lastFixType != FixType || lastFixQuality != FixQuality && lastFixQuality != null;

            // Properties are updated before the event below is raised, so its handlers see the new
            // values.
            FixType = lastFixType;
            if (lastFixQuality != null)
                FixQuality = lastFixQuality.Value;
        }
        else if (stringSet.Gsa.Count > 0 || stringSet.Gsv.Count > 0)
        {
            // Satellite sentences still update SatelliteInfo when no position could be built.
            var sat = new GnssSatelliteInfo(stringSet.Gsa, stringSet.Gsv);
            SatelliteInfo = sat;
        }

        if (raiseFixQualityChanged)
            RaiseGnssFixQualityChanged(new GnssFixQualityChangedEventArgs(FixQuality, FixType));


        return position;
    }

    /// <summary>
    /// Raises the NMEA parse failed event.
    /// </summary>
    protected virtual bool RaiseNmeaParseFailed(NmeaEventArgs args)
    {
        // Returns true only when a subscriber handled the failure. The args are disposed in either
        // case, so callers must not use them afterwards.
        try
        {
            var handler = NmeaParseFailed;

            if (handler is { })
            {
                handler(this, args);
                return true;
            }
        }
        finally
        {
            args.Dispose();
        }

        return false;
    }

    protected virtual void RaiseNmeaStringSetReceived(NmeaEventArgs e) => NmeaStringSetReceived?.Invoke(this, e);

    protected virtual void RaiseGnssPositionStatusChanged(GnssPositionStatusChangedEventArgs args) => GnssPositionStatusChanged?.Invoke(this, args);

    private async Task ProcessRawNmeaFromPipe(PipeReader reader, CancellationToken cancellationToken)
    {
        try
        {
            // Runs until cancellation or until the writer completes the pipe and all data has been
            // read.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var result = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                    ReadOnlySequence<byte> buffer = result.Buffer;
                    // ProcessBuffer returns the end of the last line it consumed, so a partial
                    // line stays in the pipe and is offered again with the next read.
                    SequencePosition position = ProcessBuffer(in buffer, result.IsCompleted);
                    reader.AdvanceTo(position);
                    if (result.IsCompleted)
                        break;
                }
                catch (OperationCanceledException) { }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Logger.Error("An error ocurred during raw nmea processing", ex);
            // Completes the reader with the exception before the final completion in the finally
            // block.
            await reader.CompleteAsync(ex).ConfigureAwait(false);
        }
        finally
        {
            await reader.CompleteAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Splits the buffer at each newline, returns the position after the last line it consumed, and
    /// keeps an unterminated tail for the next read unless it is too long, the pipe is complete, or
    /// the high-byte rule below applies.
    /// </summary>
    private SequencePosition ProcessBuffer(in ReadOnlySequence<byte> sequence, bool isComplete)
    {
        ReadOnlySequence<byte> buffer = sequence;
        SequenceReader<byte> reader = new SequenceReader<byte>(buffer);
        while (!reader.End)
        {
            if (!reader.TryReadTo(out ReadOnlySpan<byte> line, (byte)'\n', advancePastDelimiter: true))
            {
                // An unterminated run longer than MaxBufferSize reports the whole buffer and skips
                // it. After the advance the reader is at its end, so the loop exits.
                if (reader.Remaining > MaxBufferSize)
                {
                    using var errorArgs = ToNmeaEventArgs(buffer, GARRINIX.Properties.Resources.NmeaParseFailMessage, DateTime.UtcNow);
                    RaiseNmeaParseFailed(errorArgs);
                    reader.Advance(reader.Remaining);
                    continue;
                }
                else if (isComplete)
                {
                    // At the end of the pipe, a final line without a newline is dropped unparsed.
                    reader.Advance(reader.Remaining);
                    break;
                }

                // A tail whose first byte is above 127 and longer than MaxNmeaSentenceBufferSize
                // is reported and dropped instead of being kept for later reads.
                if (reader.TryPeek(out byte peekByte) && peekByte > 127 && reader.Remaining > MaxNmeaSentenceBufferSize)
                {
                    using var errorArgs = ToNmeaEventArgs(buffer);
                    RaiseNmeaParseFailed(errorArgs);
                    reader.Advance(reader.Remaining);
                    break;
                }

                // Otherwise the partial line is left for a later read to complete.
                break;
            }

            // Dequeued before the empty-line check, so the one-time-per-newline pairing stays
            // aligned even for empty lines. An empty queue falls back to the current UTC time.
            var receiveTime = _receiveTimeQueue.TryDequeue(out var time) ? time : DateTime.UtcNow;

            var len = line.Length;
            if (len <= 0) continue;


            ReadOnlySpan<byte> lineSpan = line.Slice(0, len);
            // Strips a trailing carriage return (13) so a CRLF ending leaves only the sentence
            // text.
            if (lineSpan[len - 1] == 13)
            {
                len--;
                if (len <= 0) continue;
                lineSpan = lineSpan.Slice(0, len);
            }

            // The rented memory may be larger than requested, so only the first len characters are
            // used.
            using var memoryOwner = MemoryPool<char>.Shared.Rent(len * 2);
            Span<char> lineAscii = memoryOwner.Memory.Span;
            // Each byte is widened directly to a char, without any text decoding.
            for (int i = 0; i < len; i++)
                lineAscii[i] = (char)lineSpan[i];

            Span<char> chars = lineAscii.Slice(0, len);
            if (NmeaString.IsNmeaString(chars, out var isNmeaWithoutHeader))
            {
                RawNmeaString raw = new RawNmeaString(chars.ToString());
                // Sentences the check reports as having no header skip checksum validation; any
                // other sentence with a bad checksum raises the checksum event and is not
                // processed.
                if (!isNmeaWithoutHeader && !NmeaString.HasValidChecksum(chars))
                {
                    var errorArgs = new NmeaEventArgs(raw);
                    RaiseNmeaChecksumFailed(errorArgs);
                    continue;
                }
                ProcessRawNmeaString(raw, receiveTime);
            }
            else
            {
                // A line that is not NMEA sets the status to NoData before the failure is
                // reported.
                Status = GnssPositionStatus.NoData;

                using var errorArgs = ToNmeaEventArgs(lineSpan);
                RaiseNmeaParseFailed(errorArgs);
            }
        }

        return reader.Position;
    }

    internal static NmeaEventArgs ToNmeaEventArgs(ReadOnlySequence<byte> buffer, string? message = null, DateTime? timeStamp = null)
    {
        // The rented memory can be longer than the data. The owner passes to NmeaEventArgs, which
        // the callers here dispose.
        var rentedBuffer = MemoryPool<byte>.Shared.Rent((int)buffer.Length);
        buffer.CopyTo(rentedBuffer.Memory.Span);
        return new NmeaEventArgs(rentedBuffer, message, timeStamp);
    }

    /// <summary>
    /// Counts newline bytes: "a\nb\n" gives 2, and data without any newline gives 0.
    /// </summary>
    internal static int CountLinesFeeds(Span<byte> data)
    {
        int count = 0;
        foreach (var b in data)
        {
            if (b == '\n')
                count++;
        }
        return count;
    }

    internal static NmeaEventArgs ToNmeaEventArgs(ReadOnlySpan<byte> buffer, string? message = null, DateTime? timeStamp = null)
    {
        // Same as the sequence overload, for a single span.
        var rentedBuffer = MemoryPool<byte>.Shared.Rent(buffer.Length);
        buffer.CopyTo(rentedBuffer.Memory.Span);
        return new NmeaEventArgs(rentedBuffer, message, timeStamp);
    }

    protected void ProcessDataReceived(GnssDataReceivedEventArgs e)
    {
        // Empty chunks are logged and never reach the channel, so they add no receive times.
        if (e.Data.IsEmpty)
        {
            Logger.Warn("NO DATA found in GNSS data received args");
            return;
        }

        // The channel handler disposes the borrowed args. A failed write is not reported.
        _receivedDataChannel.TryWrite(e.Borrow());
    }

    protected virtual void RaiseNmeaChecksumFailed(NmeaEventArgs args) => NmeaChecksumFailed?.Invoke(this, args);

    protected virtual void RaiseNmeaReceived(NmeaEventArgs args) => NmeaReceived?.Invoke(this, args);

    public async ValueTask DisposeAsync()
    {
        await DisposeAsync(true).ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Order matters: stopping the channel ends new writes, completing the writer lets the reader
    /// drain and exit, and cancelling last ends any wait still pending.
    /// </summary>
    protected virtual async ValueTask DisposeAsync(bool disposing)
    {
        await _receivedDataChannel.DisposeAsync().ConfigureAwait(false);

        await _rawDataPipe.Writer.CompleteAsync().ConfigureAwait(false);

        try
        {
            // The continuation disposes the token source once the reader task ends, so it may
            // already be disposed at this point.
            _rawDataPipeCancellationTokenSource.Cancel();
        }
        catch (ObjectDisposedException) { }
    }
}
