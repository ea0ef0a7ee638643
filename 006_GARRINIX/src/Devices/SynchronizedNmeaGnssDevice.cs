/*
 * Turns a stream of NMEA sentences into GNSS positions whose receive times follow the GPS clock
 * rather than the moment each line happened to arrive. ProcessNmeaString groups sentences into an
 * epoch set that a sync sentence opens, and builds a position from that set. For the position
 * built on a sync sentence it runs AdjustPosition, which in order tracks the update rate, picks or
 * keeps a reference position from a rolling clock-offset average, applies any pending PPS pulse,
 * and then re-times the position from the reference. The pulse handler and InvalidatePpsSignal
 * share a stopwatch that serves as both the pending-pulse flag and the lock. A timer rebuilt on
 * each processed sentence reports a timeout and marks the fix invalid when data stops.
 */
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using LorroMex.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Properties;



namespace GARRINIX.Devices
{
    public class SynchronizedNmeaGnssDevice : NmeaGnssDevice
    {
        /// <summary>
        /// 10e3 is 10,000, so ten seconds in milliseconds; it is the first watchdog period and the
        /// upper clamp on the computed data timeout.
        /// </summary>
        private const int DefaultTimeout = (int)10e3; // 10s

        /// <summary>
        /// Rolling window of local-minus-GPS clock offsets in milliseconds, capped at the 30 newest
        /// samples by UpdateClockOffset(double).
        /// </summary>
        private readonly List<double> _clockOffsetAverage = new List<double>();
        /// <summary>
        /// Sentences of the current epoch; its TimeStamp and ReceiveTime are the GPS and local
        /// times of the sentence that opened the epoch.
        /// </summary>
        private readonly NmeaStringSet _nmeaSet = new NmeaStringSet();
        /// <summary>
        /// Measures the time since the last PPS pulse; while running, a pulse is waiting for
        /// InvalidatePpsSignal, and the instance is also the lock between the two.
        /// </summary>
        private readonly Stopwatch _pulseStopwatch = new Stopwatch();
        private readonly Stopwatch _referenceAge = new Stopwatch();
        private readonly ILogger _logger;
        /// <summary>
        /// Timer that calls OnWatchdogTimeout; it is replaced after every processed sentence, so it
        /// only fires when data stops.
        /// </summary>
        private Timer _dataWatchdog;
        /// <summary>
        /// Holds a timeout in milliseconds, not a frequency: three times the observed update
        /// interval clamped to 1000..10000, or DefaultTimeout until an interval is known.
        /// </summary>
        private int _expectedDataFrequency;

        private bool _isVariableRateNmea;
        private DateTime? _lastPulseCorrection;

        /// <summary>
        /// Count of non-null positions seen by AdjustPosition; InternalEnable does not reset it.
        /// </summary>
        private uint _positionsReceived;
        /// <summary>
        /// Clock-offset average recorded when the current reference was chosen; it is compared with
        /// the live average to decide when to pick a new one.
        /// </summary>
        private double _referenceAverage;
        private GnssPosition _referencePosition;
        /// <summary>
        /// Header of the sentence that opens an epoch; null until the first sentence arrives, after
        /// which only that header or a later ZDA starts a new set.
        /// </summary>
        private string _syncMessage;
        /// <summary>
        /// Last positive interval between consecutive GPS timestamps; null before one is known, or
        /// after a gap or a backwards step.
        /// </summary>
        private TimeSpan? _updateRate;

        public SynchronizedNmeaGnssDevice(IGnssDataProvider dataProvider, ILogger logger)
            : base(dataProvider, logger)
        {
            _logger = logger;
        }

        public bool DisableDataWatchdog { get; set; }

        [Obsolete("Variable rate NMEA is no longer a concern so this is no longer set")]
        public bool IsVariableRateNmea
        {
            get => _isVariableRateNmea;
            // Setting this to true also raises a variable-rate error.
            private set
            {
                _isVariableRateNmea = value;
                if (value) RaiseError(new GnssDeviceErrorEventArgs(new InvalidDataException(Resources.NmeaIsComingAtVariableRate)));
            }
        }

        public double AverageClockOffset { get; private set; }

        /// <summary>
        /// A stopwatch that is still running means InvalidatePpsSignal never consumed the previous
        /// pulse; that is reported, and the stopwatch restarts from this pulse anyway.
        /// </summary>
        protected override void WhenPulseReceieved(object sender, EventArgs e)
        {
            if (_pulseStopwatch.IsRunning)
            {
                RaiseError(new GnssDeviceErrorEventArgs(new InvalidDataException(
                    $"PPS signal received and previous signal from {_pulseStopwatch.ElapsedMilliseconds} ms ago had not been processed")));
            }

            lock (_pulseStopwatch)
            {
                _pulseStopwatch.Restart();
            }
        }

        protected override async Task InternalDisable()
        {
            // The base device is disabled first; the watchdog is then disposed and nulled so
            // ProcessNmeaString stops rebuilding it, and the last position is dropped.
            await base.InternalDisable();
            _logger.Info("Disabling Snychronized NMEA GNSS Device.");

            if (_dataWatchdog != null)
                await _dataWatchdog.TryDisposeAsync();
            _dataWatchdog = null;

            Position = null;
        }

        protected override async Task InternalEnable(CancellationToken? cancellationToken = null)
        {
            try
            {
                _logger.Info("Enabling Synchronized NMEA GNSS Device.");
                // All reference and averaging state restarts on each enable, so offsets from an
                // earlier session never feed the new reference.
                _clockOffsetAverage.Clear();
                _referencePosition = null;
                _referenceAge.Restart();
                _referenceAverage = 0;
                // The watchdog is armed before the base starts delivering data, with a 10 s period
                // until an update rate has been measured.
                _dataWatchdog = new Timer(OnWatchdogTimeout, null, DefaultTimeout, DefaultTimeout);

                await base.InternalEnable(cancellationToken);
            }
            catch (Exception ex)
            {
                // A failure while enabling is reported and rolled back through InternalDisable
                // instead of being rethrown.
                RaiseError(new GnssDeviceErrorEventArgs(ex, true));
                await InternalDisable();
            }
        }

        private void OnWatchdogTimeout(object state)
        {
            // Runs on the timer thread. A timeout counts when there is no position, or the last
            // one is older than the expected interval (at least 50 ms), and the fix is not already
            // invalid, so the report is not repeated while the fix stays invalid.
            if (!IsEnabled) return;

            var position = Position;
            if (position == null ||
                position.GetElapsedTime().TotalMilliseconds > Math.Max(50, _expectedDataFrequency))
                if (FixQuality != FixQuality.Invalid)
                {
                    _logger.Warn("Timeout receiving NMEA data");
                    // With the watchdog disabled, the timeout is only logged and the fix state is
                    // left as it is.
                    if (DisableDataWatchdog) return;

                    RaiseError(new GnssDeviceErrorEventArgs(new TimeoutException(
                        string.Format(Resources.NMEADataTimeout, _expectedDataFrequency))));
                    FixQuality = FixQuality.Invalid;
                    FixType = FixType.Unknown;
                    RaiseGnssFixQualityChanged(new GnssFixQualityChangedEventArgs(FixQuality, FixType));
                }
        }

        private void AdjustPosition(GnssPosition position, DateTime receiveTime)
        {
            // Called only for the position built on a sync request; receiveTime is the local
            // arrival time of the epoch's first sentence.
            if (position == null) return;

            // On uint overflow the counter wraps to 0; restarting it at 2 stops the first-position
            // skip from firing again.
            _positionsReceived++;
            if (_positionsReceived == 0) _positionsReceived = 2; // wrap around
            if (_positionsReceived < 2) return; // skip first position in case it's for the previous second

            // A previously published position is needed to measure the update rate; until one
            // exists, the position keeps the receive time given to it.
            var last = Position; // temporary position shouldn't be considered a valid close position
            if (last == null) return;

            InvalidateUpdateRate(position, last);

            // A receive time that is already set is kept; the epoch time only fills a missing one.
            position.ReceiveTime ??= receiveTime;

            // Order matters: the reference is chosen from the clock offset first, then a pending
            // PPS pulse may replace it with this position, and only then are times derived from
            // the reference.
            InvalidateReferencePosition(position);

            InvalidatePpsSignal(position);

            // Local time = reference local time + GPS time elapsed since the reference. For
            // example, a reference at GPS 12:00:00.000 received at 12:00:00.120 gives a position
            // at GPS 12:00:03.000 the time 12:00:03.120. When this position is itself the
            // reference, it keeps its own time.
            if (_referencePosition != null && position != _referencePosition && position.TimeStamp.HasValue)
            {
                var dt = position.TimeStamp.Value - _referencePosition.TimeStamp.Value;
                position.ReceiveTime = _referencePosition.ReceiveTime.Value.Add(dt);
            }
        }

        private void InvalidateUpdateRate(GnssPosition position, GnssPosition lastPosition)
        {
            // Compares the GPS timestamps of this position and the last published one, not their
            // arrival times; equal timestamps change nothing.
            if (!lastPosition.TimeStamp.HasValue) return;
            if (!position.TimeStamp.HasValue) return;
            var dt = position.TimeStamp.Value - lastPosition.TimeStamp.Value;
            if (dt == TimeSpan.Zero) return;

            // A gap of more than 2 s is reported and the known rate is forgotten, but the last
            // timeout is left in place.
            if (dt.TotalSeconds > 2)
            {
                RaiseError(new GnssDeviceErrorEventArgs(
                    new InvalidDataException(
                        $"Update rate is {dt.TotalSeconds} s which is larger than expected between positions")));
                _updateRate = null;
                return;
            }

            // A rate change is logged only when a previous rate exists; the first measured rate is
            // taken silently.
            if (dt != _updateRate && _updateRate != null)
                using (var e = NmeaEventArgs.Empty)
                {
                    e.Message = string.Format(Resources.UpdateRateChanged, dt.TotalMilliseconds,
                        _updateRate.Value.TotalMilliseconds);
                    RaiseInformationalLog(e);
                }

            if (dt.TotalMilliseconds > 0)
            {
                _updateRate = dt;
                // The timeout is three intervals clamped to 1..10 s: 200 ms gives 600, raised to
                // 1000; 1 s gives 3000; 5 s gives 15000, cut to 10000.
                var timeout = (int)(dt.TotalMilliseconds * 3);
                timeout = Math.Min(timeout, DefaultTimeout); // no greater than
                timeout = Math.Max(1000, timeout); // no less than
                _expectedDataFrequency = timeout;
            }
            else if (dt.TotalMilliseconds < 0)
            {
                _updateRate = null;
            }
        }

        /// <summary>
        /// Decides whether this position becomes the new timing reference; a reference younger than
        /// 1.5 s is always kept.
        /// </summary>
        private void InvalidateReferencePosition(GnssPosition position)
        {
            // Use local time to set reference initially
            if (_referencePosition != null && _referencePosition.GetElapsedTime().TotalSeconds < 1.5) return;

            // The offset window is normally fed from sync sentences in ProcessNmeaString; here it
            // is seeded from the position's own offset only when empty, and that seeding is
            // refused before the fourth position.
            if (_clockOffsetAverage.Count == 0) UpdateClockOffset(position);
            if (_clockOffsetAverage.Count == 0) return;

            var average = _clockOffsetAverage.Average();
            AverageClockOffset = average;

            // The average is published from the first averaged position, but no reference is
            // chosen during the first three positions.
            if (_positionsReceived <= 3) return;

            //If we'd set a new reference, but we'd need to slew the clock a lot more than before, ignore it
            var deltaAveragesForReferences = Math.Abs(_referenceAverage - average);

            // An existing reference is kept while the average has moved less than 12 ms since that
            // reference was chosen.
            if (deltaAveragesForReferences < 12 && _referencePosition != null) return;

            var offset = position.ClockOffset.Value.TotalMilliseconds;
            var absoluteErrorNow = Math.Abs(offset - average);
            _logger.DebugFormatted("New Avg: {0:N2}.  Current Diff: {1:N2}", average, absoluteErrorNow);

            // The candidate is accepted when its own offset is within 15 ms of the average: for
            // example, an average of 120 and an offset of 130 give an error of 10.
            if (absoluteErrorNow < 15)
            {
                UpdateReferencePosition(position, average);
                return;
            }
            // A candidate further off is still taken when the average has shifted by more than 50
            // ms, with its receive time rebuilt as GPS time plus the average offset; otherwise the
            // old reference stays.
            if (deltaAveragesForReferences > 50)
            {
                _logger.DebugFormatted("New Avg: {0:N2}.", average); 
                position.ReceiveTime = position.TimeStamp?.AddMilliseconds(average);
                UpdateReferencePosition(position, average);
            }
        }

        private void UpdateClockOffset(GnssPosition position)
        {
            if (position == null || !position.ClockOffset.HasValue) return;
            //Only allow to set this initially, if we keep changing it, the only thing the application knows is the time, can't use for anything
            //Only update the offset if we're not using PPS or we don't have a reference in case we need to correct
            if (_positionsReceived < 4) return;

            var offset = position.ClockOffset.Value.TotalMilliseconds;
            UpdateClockOffset(offset);
        }

        private void UpdateClockOffset(double offset)
        {
            _clockOffsetAverage.Add(offset);
            // The oldest sample is dropped once the window passes 30, so the average covers the 30
            // newest offsets.
            if (_clockOffsetAverage.Count > 30) _clockOffsetAverage.RemoveAt(0);
        }

        private void UpdateReferencePosition(GnssPosition position, double averageClockOffsetAtTimeOfReference)
        {
            _referenceAge.Restart();
            // InvalidateReferencePosition later compares this stored average with the live average
            // to measure drift.
            _referenceAverage = averageClockOffsetAtTimeOfReference;
            _referencePosition = position;

            using (var e = NmeaEventArgs.Empty)
            {
                e.Message = $"New Ref. Pos. GPS: {_referencePosition.TimeStamp:HH:mm:ss.fff} Local: {_referencePosition.ReceiveTime:HH:mm:ss.fff} Avg offset {averageClockOffsetAtTimeOfReference:N1}";
                RaiseInformationalLog(e);
            }
        }

        private void InvalidatePpsSignal(GnssPosition position)
        {
            // Acts only when a pulse is pending and the position has a timestamp; the millisecond
            // part of the GPS timestamp is how far past the pulsed second the fix lies.
            if (!_pulseStopwatch.IsRunning || position.TimeStamp == null) return;
            var milliseconds = position.TimeStamp.Value.Millisecond;

            lock (_pulseStopwatch)
            {
                // Stopping the stopwatch marks the pulse consumed, whether or not it turns out to
                // be usable.
                _pulseStopwatch.Stop();

                // A pulse more than 950 ms old is treated as too old to pair with this fix; it is
                // reported and discarded.
                if (_pulseStopwatch.ElapsedMilliseconds > 950)
                {
                    RaiseError(new GnssDeviceErrorEventArgs(new InvalidDataException(
                        $"PPS was too old ({_pulseStopwatch.ElapsedMilliseconds} ms) to use")));
                    return;
                }

                // Offset = pulse age minus the millisecond part. A pulse 180 ms ago with timestamp
                // .000 gives 180, so the receive time moves 180 ms earlier; timestamp .200 with a
                // pulse 250 ms ago gives 50.
                var offset = _pulseStopwatch.Elapsed.Subtract(TimeSpan.FromMilliseconds(milliseconds));
                // The PPS-corrected position becomes the reference directly, without the
                // clock-offset checks and without updating _referenceAverage.
                _referencePosition = position;

                position.ReceiveTime = position.ReceiveTime != null
                    ? position.ReceiveTime.Value.Subtract(offset)
                    : DateTime.UtcNow.Subtract(offset);
                _lastPulseCorrection = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Entry point for each raw sentence: localReceiveTime is when the line arrived locally,
        /// and gpsTime is the GPS time it carries when it has one.
        /// </summary>
        protected internal override void ProcessNmeaString(RawNmeaString rawNmeaString, DateTime localReceiveTime, DateTime? gpsTime)
        {
            if (!NmeaString.TryParseString(rawNmeaString, out var nmeaData))
            {
                _logger.DebugFormatted("Failed to parse string: {0}", rawNmeaString);
                return;
            }

            var components = rawNmeaString.GetComponents();
            var headerAsSpan = components.Message;
            var syncRequest = false;

            // With no epoch open, the first sentence whose header matches the sync header (or any
            // sentence when none has been chosen) opens it; every sentence in this state sets
            // syncRequest, even one that did not open the epoch.
            if (_nmeaSet.TimeStamp is null)
            {
                if (headerAsSpan.SequenceEqual(_syncMessage.AsSpan()) || _syncMessage is null)
                {
                    _nmeaSet.TimeStamp = gpsTime;
                    _nmeaSet.ReceiveTime = localReceiveTime;
                    _syncMessage = headerAsSpan.ToString();
                }
                syncRequest = true;
            }
            else if (gpsTime.HasValue && gpsTime > _nmeaSet.TimeStamp && headerAsSpan.SequenceEqual("ZDA".AsSpan()))
            {
                _nmeaSet.TimeStamp = gpsTime;
                _nmeaSet.ReceiveTime = localReceiveTime;
                _syncMessage = headerAsSpan.ToString();
                syncRequest = true;
            }

            // Sentences that cannot be processed are still stored in the set but do not produce a
            // position.
            if (!NmeaString.CanProcessMessage(headerAsSpan))
            {
                _nmeaSet.AddOther(nmeaData, localReceiveTime);
                return;
            }
            _nmeaSet.Add(nmeaData, localReceiveTime);

            // Generic sentences stop here after being stored; a GGA sentence is also forwarded as
            // its own event.
            if (nmeaData is GenericNmeaString) return;
            if (nmeaData is NmeaStringGga gga)
                RaiseGgaReceived(gga, localReceiveTime);

            _nmeaSet.RemoveStaleKeys();
            var position = ProcessStringSet(_nmeaSet);
            // Ensures the watchdog period is positive before the timer is rebuilt below.
            if (_expectedDataFrequency <= 0)
                _expectedDataFrequency = DefaultTimeout;
            // On a sync request the position is adjusted and its corrected receive time is written
            // back to the set, so later sentences of the epoch reuse it; other positions just copy
            // the set's receive time.
            if (position != null)
                if (syncRequest)
                {
                    if (gpsTime.HasValue)
                        UpdateClockOffset((localReceiveTime - gpsTime.Value).TotalMilliseconds);
                    AdjustPosition(position, _nmeaSet.ReceiveTime.GetValueOrDefault(localReceiveTime));

                    if (position.ReceiveTime != _nmeaSet.ReceiveTime)
                        _nmeaSet.ReceiveTime = position.ReceiveTime; //Only use receive time of the message after adjusting for time if we didn't have a sync request
                }
                else
                {
                    position.ReceiveTime = _nmeaSet.ReceiveTime;
                }

            // Rebuilding the timer pushes OnWatchdogTimeout a full interval further after every
            // processed sentence, even when no position was built.
            if (_dataWatchdog != null)
            {
                _dataWatchdog.Dispose();
                _dataWatchdog = new Timer(OnWatchdogTimeout, null, _expectedDataFrequency, _expectedDataFrequency);
            }

            // A null position that follows a non-null one is published and clears Position;
            // equivalent positions are suppressed, so subscribers only see changes.
            if (position == null && Position == null) return;
            if (position != null && Position != null && GnssPosition.AreEquivalent(position, Position))
                return;

            Position = position;
            RaiseGnssPositionReceived(new GnssPositionReceivedEventArgs(position));
        }

        public event EventHandler<NmeaEventArgs> InformationalLog;

        /// <summary>
        /// When there are subscribers, they alone receive the message; otherwise the message and
        /// each attached NMEA string go to the logger.
        /// </summary>
        protected virtual void RaiseInformationalLog(NmeaEventArgs e)
        {
            var informationalLog = InformationalLog;
            if (informationalLog != null)
            {
                informationalLog(this, e);
                return;
            }

            if (e.Message != null) _logger.Info(e.Message);
            if (e.NmeaStrings != null)
                foreach (var item in e.NmeaStrings)
                    _logger.Info(item);
        }

        protected void RaiseInformationalLog(string message)
        {
            // The args are disposed once the raise returns, so handlers must not keep them.
            using (var e = new NmeaEventArgs((RawNmeaString)null, DateTime.UtcNow) { Message = message })
            {
                RaiseInformationalLog(e);
            }
        }
    }
}
