using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Properties;
using DorneBex.Gis.Units;

namespace GARRINIX.Positioning
{
    /// <summary>
    /// Helps determine when enough points have been received to make a line based on certain criteria
    /// such as a timespan, minimum distance, personal preferences or the NMEA filter applied to an incoming stream.
    /// </summary>
    public class GnssPositionTracker
    {
        /// <summary>
        /// Setting MinimumDistance to null disables the distance check.
        /// </summary>
        private static readonly GeoDistance? DefaultMinimumDistance = new GeoDistance(3);

        // This queue keeps the most recent positions so that they can be compared when new positions are received
        private readonly object _locker = new object();
        /// <summary>
        /// Holds at most the two most recent accepted positions, oldest at the head.
        /// </summary>
        private readonly Queue<GnssPosition> _lastTrackPositions = new Queue<GnssPosition>();

        // Variable holding the last received position
        private GnssPosition _lastReceived;
        private GeoDistance? _minimumDistance;

        private double? _pdopThreshold;

        /// <summary>
        /// The tolerated ratio between the sum of last-tracked-position-to-new-position segment and new-position-to-last-tracked-position
        /// segment length and the left-to-right segment length. It is calculated, the tolerance ratio will be subtracted from 2.
        /// 
        /// The closer this number gets to 1.0 the more it tolerates position outside the segment created by the last two tracked
        /// positions. A value of 1.0 or higher would cause the upcoming to tracked position to be thrown away unless it is positioned
        /// between the last two tracked positions. A value of 1.05 corresponds to 95% route-accuracy, and means that the next position
        /// in the new segment must be no more than 5% longer that the originally planned one. This then corresponds to one side of a 
        /// left-angled planned triangle where the last-2-tracked-positions is the bottom side. Another way to view this, using trigonometry,
        /// is that the angle between the route segment and the measured segment at the last tracked point is less that 9 degrees. Remember sine?
        /// </summary>

        private double _tolerance = Math.Pow(1.05, 2);

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPositionTracker"/> with an <see cref="IGnssDevice"/>.
        /// </summary>
        /// <param name="device">The <see cref="IGnssDevice"/> in which this operates.</param>
        /// <exception cref="ArgumentNullException"><paramref name="device"/> is null.</exception>
        public GnssPositionTracker(IGnssDevice device)
        {
            // Assigned before the null check. Null disables the time check.
            MinimumTime = TimeSpan.FromSeconds(10);

            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            _gnssDevice = device;
            // Positions raised before Start creates the timer are ignored.
            _gnssDevice.GnssPositionReceived += WhenPositionIsReceived;
            _minimumDistance = DefaultMinimumDistance;
        }

        private readonly IGnssDevice _gnssDevice;
        private Timer _activityTimer;

        public GeoDistance? MinimumDistance
        {
            get => _minimumDistance;
            set
            {
                // Null disables the check. Zero is allowed.
                if (value != null && value.Value.Meters < 0)
                {
                    throw new ArgumentException(Resources.TheMinimumDistanceCannotBeNegative);
                }

                _minimumDistance = value;
            }
        }

        public TimeSpan? MinimumTime { get; set; }

        public double? PdopThreshold
        {
            get => _pdopThreshold;
            set
            {
                // Null disables the PDOP check.
                if (value != null && value < 0d)
                {
                    throw new ArgumentException(Resources.ThePdopThresholdCannotBeNegative);
                }

                _pdopThreshold = value;
            }
        }

        /// <summary>
        ///     Prevents device from going into dim mode without disabling the GPS
        /// </summary>
        public bool PreventBacklightDim { get; set; }

        /// <summary>
        ///     Prevents the device from suspending activities (especially if it is overly anal about being in the wrong place)
        /// </summary>
        public bool PreventDeviceSuspend { get; set; }

        /// <summary>
        /// Gets or sets the route accuracy. Setting this to a high value could cause a lot of GPS points to be 
        /// thrown away, so if track accuracy is suspect this could be lowered to 90%. 
        /// </summary>
        /// <value>The route accuracy.</value>
        public double RouteAccuracy
        {
            // The tolerance is stored squared; e.g. 0.95 gives 1.1025, and the getter returns 2
            // minus its root.
            get => 2.0 - Math.Sqrt(_tolerance);
            set
            {
                if (value < 0 || value > 1)
                {
                    throw new ArgumentException("RouteAccuracy must be a double between 0.0 and 1.0");
                }

                // 0 gives a tolerance of 4 and 1 gives 1.
                _tolerance = Math.Pow(2 - value, 2);
            }
        }

        /// <summary>
        /// Counts PDOP, time, distance and direction rejections. Fix-type rejections are not
        /// counted.
        /// </summary>
        internal int ThrownPoints { get; private set; }

        /// <summary>
        ///     Gets the last reporting position from the device we are tracking.
        /// </summary>
        /// <value>__The current location__</value>
        public GnssPosition LastTrackPosition
        {
            get
            {
                if (_lastTrackPositions.Count > 0)
                {
                    // The last queued entry is the newest.
                    return _lastTrackPositions.ElementAt(_lastTrackPositions.Count - 1);
                }

                return null;
            }
        }

        /// <summary>
        ///     When position passes filter criteria and is added to the last tracked positions list, this event is generated.
        /// </summary>
        public event EventHandler<TrackListChangedEventArgs> TrackListChanged;

        public event EventHandler<GnssPositionStatusChangedEventArgs> StatusChanged
        {
            add => _gnssDevice.GnssPositionStatusChanged += value;
            remove => _gnssDevice.GnssPositionStatusChanged -= value;
        }

        /// <summary>
        ///     Notifies the _gpsManager to get the Current position, altitude, and speed
        ///     __Note__
        ///     A position will only be added if
        ///     - There are no prior points
        ///     - The distance from the last position is greater than the user's chosen distance threshold
        ///     - The time from the last position is greater than the user's chosen time threshold
        ///     - The pdop is less than the user's chosen pdop threshold
        /// </summary>
        public async Task Start()
        {
            await _gnssDevice.Enable();
            // The timer doubles as the started flag; the callback does nothing.
            _activityTimer = new Timer(WhenActivityTimerTicks, null, TimeSpan.FromSeconds(50), TimeSpan.FromSeconds(50));
        }

        /// <summary>
        ///     Notifies the _gpsManager to stop
        /// </summary>
        public void Stop()
        {
            // A last received point that was not tracked is still reported on stop, bypassing all
            // filters except the fix type. It is not queued. The decrement offsets the count taken
            // when it was thrown.
            if (_lastReceived != null)
            {
                lock (_locker)
                {
                    int lastTrackPositionCount = _lastTrackPositions.Count;
                    if (lastTrackPositionCount > 0
                        && _lastReceived != LastTrackPosition
                        && CanAddPointIfFixIsGood(_lastReceived.FixType))
                    {
                        ThrownPoints--;
                        RaiseTrackListChanged(_lastReceived);
                    }
                }
            }

            // Cleared so a second Stop does not report the point again.
            _lastReceived = null;

            if (_activityTimer != null)
            {
                _activityTimer.Dispose();
                _activityTimer = null;
            }
        }

        protected void RaiseTrackListChanged(GnssPosition lastPosition)
        {
            // The local copy keeps the handler from becoming null between the check and the call.
            EventHandler<TrackListChangedEventArgs> handler = TrackListChanged;
            handler?.Invoke(this, new TrackListChangedEventArgs(lastPosition));
        }

        /// <summary>
        /// Squared Euclidean distance
        /// </summary>
        private double SquareDistance(double x, double y) => (x * x) + (y * y);

        private void WhenActivityTimerTicks(object state)
        {
        }

        /// <summary>
        /// Only 2D and 3D fixes qualify. Every other fix type returns false.
        /// </summary>
        private bool CanAddPointIfFixIsGood(FixType fixType)
        {
            {
                var ret = false;
                switch (fixType)
                {
                    case FixType.TwoDimensional:
                        ret = true;
                        break;
                    case FixType.ThreeDimensional:
                        ret = true;
                        break;
                }

                return ret;
            }
        }

        private void WhenPositionIsReceived(object sender, GnssPositionReceivedEventArgs e)
        {
            if (_activityTimer == null)
            {
                return;
            }

            if (e.Position == null)
            {
                return;
            }

            // Stored before the fix check, so Stop sees the latest position even if it is
            // rejected.
            GnssPosition position = _lastReceived = e.Position;

            if (!CanAddPointIfFixIsGood(position.FixType))
            {
                // We check this outside the lock to reduce contention
                return;
            }

            lock (_locker)
            {
                int lastTrackPositionCount = _lastTrackPositions.Count;
                // The first point skips every check.
                if (lastTrackPositionCount < 1)
                {
                    // We always accept the first point
                } else
                {
                    // only if we have one or more points should we do a distance check
                    if (PdopThreshold != null && (position.Accuracy.PositionalDilution == null ||
                        position.Accuracy.PositionalDilution > PdopThreshold))
                    {
                        // With a threshold set, a position without PDOP is rejected.
                        ThrownPoints++;
                        return;
                    }

                    // Next we check timespan
                    TimeSpan? timeOfPosition = position.TimeStamp - LastTrackPosition.TimeStamp;
                    // A null timestamp on either side makes the comparison false, so the point
                    // passes.
                    if (MinimumTime != null && timeOfPosition < MinimumTime)
                    {
                        ThrownPoints++;
                        return;
                    }

                    // Now we check the _distance
                    GeoDistance distance = position.DistanceTo(LastTrackPosition);
                    // A distance equal to the minimum passes.
                    if (_minimumDistance != null && distance < _minimumDistance.Value)
                    {
                        ThrownPoints++;
                        return;
                    }

                    // The final checks are line segment angle checks
                    if (lastTrackPositionCount >= 2)
                    {
                        // With exactly two entries, index 0 is the oldest, the start of the
                        // segment ending at LastTrackPosition.
                        GnssPosition fromPosition = _lastTrackPositions.ElementAt(0);

                        double deltaPlannedLat = position.Latitude - fromPosition.Latitude;
                        double deltaPlannedLon = position.Longitude - fromPosition.Longitude;

                        double deltaActualLat = LastTrackPosition.Latitude - position.Latitude;
                        double deltaActualLon = LastTrackPosition.Longitude - position.Longitude;

                        // Degree differences are used as planar coordinates, so these are squared
                        // degrees, not meters.
                        double plannedSquare = SquareDistance(deltaPlannedLat, deltaPlannedLon);
                        double actualSquare = SquareDistance(deltaActualLat, deltaActualLon);
                        double squareSum = plannedSquare + actualSquare;

                        // Rejection needs a nonzero first leg. E.g. equal squares give a ratio of
                        // 2, rejected only when the tolerance exceeds 2, that is RouteAccuracy
                        // below about 0.59.
                        if (Math.Abs(plannedSquare) > double.Epsilon && squareSum >= plannedSquare &&
                            (squareSum/plannedSquare) < _tolerance)
                        {
                            ThrownPoints++;
                            return;
                        }
                    }
                }

                // This point is acceptable.
                _lastTrackPositions.Enqueue(position);
                // Keeps only the two newest points for the direction check.
                if (_lastTrackPositions.Count > 2)
                {
                    _lastTrackPositions.Dequeue();
                }
            }

            // Raised on the device's event thread for every accepted point, the first included.
            RaiseTrackListChanged(position);
        }
    }
}
