using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using GARRINIX.Geometry;
using GARRINIX.Properties;
using GARRINIX.Units;
using Newtonsoft.Json;

namespace GARRINIX.Positioning
{
    /// <summary>
    /// GNSS position with elevation, including NMEA parsing, formatting, averaging
    /// and copying methods.
    /// </summary>
    public class GnssPosition : Point3D
    {
        /// <summary>
        /// A value used to determine whether one double value is
        /// close enough to another double value to be considered &quot;equal&quot;. This value
        /// was taken by evaluating successive operations until the point where the error
        /// introduced by converting formats / rounding caused calculation noise.
        /// </summary>
        public static readonly decimal Epsilon = 0.00000000005m;

        /// <summary>
        /// Compares two latitude/longitude values for equality.
        /// </summary>
        /// <param name="left">The left position to compare.</param>
        /// <param name="right">The right position to compare.</param>
        /// <returns></returns>
        public static bool operator ==(GnssPosition left, GnssPosition right)
        {
            // This resolves to object.Equals(object, object). It returns true for two nulls and
            // false for one null, and otherwise calls the Equals override, so == compares values
            // rather than references.
            return Equals(left, right);
        }

        /// <summary>
        /// Compares two latitude/longitude values for inequality.
        /// </summary>
        /// <param name="left">The left position to compare.</param>
        /// <param name="right">The right position to compare.</param>
        /// <returns></returns>
        public static bool operator !=(GnssPosition left, GnssPosition right)
        {
            return !Equals(left, right);
        }

        private const string Abr_N = "N";
        private const string Abr_E = "E";
        private const string Abr_S = "S";
        private const string Abr_W = "W";
        /// <summary>
        /// Standard string format for parsing
        /// </summary>
        public const string StringFormat = "DD.DDDDDDDDD";

        /// <summary>
        /// HTML color for RMC position with no fix
        /// </summary>
        public const string NoPositionColor = "#F1F1F1";

        /// <summary>
        /// Both the fixed letters and the localized abbreviations are accepted as direction text
        /// when parsing.
        /// </summary>
        private static readonly List<string> ValidDirectionIndicators = new List<string> {Abr_N, Abr_S, Abr_E, Abr_W, Resources.Abr_N, Resources.Abr_E, Resources.Abr_S, Resources.Abr_W};
        /// <summary>
        /// The current culture's decimal separator is read once, when the type is initialized, so
        /// later culture changes do not alter which characters are accepted.
        /// </summary>
        private static readonly List<string> ValidFormatCharacters = new List<string> {"D", "M", "S", ".", "I", " ", "°", Environment.NewLine, CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator};
        private DateTime? _receiveTime;
        private TimeSpan _receiveTimeOffset;
        private Stopwatch _stopWatch;
        private DateTime? _timeStamp;
        private readonly double _originalAltitude;

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPosition"/> class.
        /// </summary>
        /// <param name="latitude">The latitude.</param>
        /// <param name="longitude">The longitude.</param>
        /// <param name="altitude">The altitude.</param>
        public GnssPosition(double latitude, double longitude, double altitude) : this(null, latitude, longitude, altitude) {}
        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPosition"/> class.
        /// </summary>
        /// <param name="utcTime">The UTC time.</param>
        /// <param name="latitude">The latitude.</param>
        /// <param name="longitude">The longitude.</param>
        /// <param name="altitude">The altitude.</param>
        public GnssPosition(DateTime? utcTime, double latitude, double longitude, double altitude):base(longitude, latitude, altitude)
        {
            TimeStamp = utcTime;
            SeaLevelAltitude = altitude;

            // Accuracy starts as Empty here. The parameterless constructor leaves it null, which
            // Average and GetAccuracyColor allow for.
            Accuracy = GnssPositionAccuracy.Empty;
        }

        /// <summary>
        ///  Parse NMEA position string data for lat, lng, altitude.
        /// </summary>
        /// <param name="utcTime">The UTC time.</param>
        /// <param name="latitude">The latitude.</param>
        /// <param name="longitude">The longitude.</param>
        /// <param name="northSouth">The north south direction.</param>
        /// <param name="eastWest">The east west.</param>
        /// <param name="altitude">The altitude.</param>
        public GnssPosition(DateTime utcTime, string latitude, string longitude, Direction northSouth, Direction eastWest, double altitude)
        {
            // TimeStamp is set before the field check, so a sentence without a position still
            // keeps its time.
            TimeStamp = utcTime;

            Accuracy = GnssPositionAccuracy.Empty;

            // NMEA latitude is ddmm.mmmm and longitude is dddmm.mmmm, so at least two and three
            // degree digits are needed. Null or shorter text yields NaN coordinates and altitude,
            // and sets no receive time or stopwatch, so GetElapsedTime falls back to TimeStamp.
            if (latitude == null || latitude.Length < 2 || longitude == null || longitude.Length < 3)
            {
                Latitude = Double.NaN;
                Longitude = Double.NaN;
                _originalAltitude = Double.NaN;
                SeaLevelAltitude = Double.NaN;
                return;
            }

            _stopWatch = new Stopwatch();
            _stopWatch.Start();
            // This is set through the field, not the ReceiveTime setter. So _receiveTimeOffset
            // stays zero, and GetElapsedTime equals the stopwatch time since construction.
            this._receiveTime = DateTime.UtcNow;

            // For "4807.038" this reads 48 degrees and 7.038 minutes, giving 48 + 7.038 / 60 =
            // 48.1173.
            var latDegrees = Convert.ToInt32(latitude.Substring(0, 2), CultureInfo.InvariantCulture);
            var latMinutes = Convert.ToDouble(latitude.Substring(2), CultureInfo.InvariantCulture);

            var longDegrees = Convert.ToInt32(longitude.Substring(0, 3), CultureInfo.InvariantCulture);
            var longMinutes = Convert.ToDouble(longitude.Substring(3), CultureInfo.InvariantCulture);

            Latitude = DegreesMinutesToDecimal(latDegrees, latMinutes);
            Longitude = DegreesMinutesToDecimal(longDegrees, longMinutes);

            _originalAltitude = altitude;

            SeaLevelAltitude = altitude;

            // The hemisphere sign is applied after conversion, so minutes are always added to a
            // positive degree count first.
            if (northSouth == Direction.South)
            {
                Latitude *= -1;
            }
            if (eastWest == Direction.West)
            {
                Longitude *= -1;
            }
        }

        /// <summary>
        /// Copies another position.
        /// </summary>
        /// <param name="geoPosition">The other position.</param>
        public GnssPosition(GnssPosition geoPosition)
        {
            InitializeFromGeoPosition(geoPosition);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssPosition"/> class.
        /// </summary>
        public GnssPosition() { }
        
        public GnssPositionAccuracy Accuracy { get; set; }

        /// <summary>
        /// This is set only by Average. It is null otherwise, and is then omitted from JSON.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? AveragedPositions { get; set; }

        /// <summary>
        /// The coordinates as received, set by the first correction that changes them. Null when
        /// no correction did, and then omitted from JSON.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Galsanex.Model.Validation.RawXyz Original { get; set; }

        /// <summary>
        /// Clock offset between the device's Timestamp and when we received it.
        /// </summary>
        /// <remarks>This could be completely wrong if the device clock was changed (after position changed)!</remarks>
        [JsonIgnore]
        public TimeSpan? ClockOffset => TimeStamp == null || ReceiveTime == null ? (TimeSpan?)null : ReceiveTime.Value - TimeStamp.Value;

        /// <summary>
        /// GNSS Fix Quality indicator
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public FixQuality FixQuality { get; set; }

        /// <summary>
        /// Fix Type
        /// </summary>
        public FixType FixType { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? GeoidHeight { get; set; }
        /// <summary>
        /// Sets <see cref="GeoidHeight"/>.
        /// </summary>
        [Obsolete("Use GeoidHeight.")]
        public double? GeoidalAltitude { set { GeoidHeight = value; } }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string GeoidModelName { get; set; }

        /// <summary>
        /// Latitude is Y and Longitude is X of the base point, which is why the base constructor
        /// takes longitude first. JsonIgnore keeps these aliases out of JSON.
        /// </summary>
        [JsonIgnore]
        public double Latitude
        {
            get
            {
                return Y;
            }
            set
            {
                Y = value;
            }
        }

        [JsonIgnore]
        public double Longitude
        {
            get
            {
                return X;
            }
            set
            {
                X = value;
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? MagneticHeading { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public PositionSourceType PositionSourceType { get; set; }

        /// <summary>
        /// Gets or sets the source of the position.
        /// </summary>
        /// <value>
        /// The position provider.
        /// </value>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PositionProviderName { get; set; }

        /// <summary>
        /// Real-Time Kinematic correction age in seconds.
        /// </summary>
        /// <remarks>Differential Corrections have been applied to this position</remarks>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? CorrectionAge { get; set; }

        /// <summary>
        /// Gets or sets the correction source.
        /// </summary>
        /// <remarks>This is typically an ASCII string.</remarks>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string CorrectionSource { get; set; }

        /// <summary>
        /// Gets or sets the antenna height above the currently selected datum.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? AntennaHeight { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long? Srid { get; set; }

        /// <summary>
        /// The SRID the position had before it was transformed to <see cref="Srid"/>; null when not transformed.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long? SourceSrid { get; set; }

        /// <summary>
        /// Height above the ellipsoid: the sea level altitude plus the geoid height. Null without a
        /// geoid height.
        /// </summary>
        [JsonIgnore]
        public double? EllipsoidalHeight => GeoidHeight is double geoidHeight ? SeaLevelAltitude + geoidHeight : null;

        /// <summary>
        /// Id of the differential reference station the correction came from; null when unknown.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DifferentialReferenceStationId { get; set; }

        /// <summary>
        /// How long, in seconds, positions were collected for an averaged position; null when not
        /// averaged.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? AverageTimeSeconds { get; set; }

        /// <summary>
        /// The time at which position was received, stored as UTC.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? ReceiveTime
        {
            get
            {
                return this._receiveTime;
            }

            set
            {
                // This is taken before the stopwatch restarts, so the offset and the stopwatch
                // count from the same instant.
                var timeNow = DateTime.UtcNow;
                if (this._stopWatch == null)
                {
                    this._stopWatch = new Stopwatch();
                }

                // Every assignment, including one made while copying or deserializing, restarts
                // the timing from now.
                this._stopWatch.Restart();

                // Stored as UTC, following the same ToUniversalTime rules as TimeStamp.
                this._receiveTime = value?.ToUniversalTime();

                // A null value clears the receive time but keeps the previous offset.
                // GetElapsedTime ignores the offset while the receive time is null.
                if (value != null)
                {
                    // Elapsed time is later this offset plus the stopwatch. A value 2 s before
                    // now, plus 3 s on the stopwatch, gives 5 s.
                    this._receiveTimeOffset = timeNow - this._receiveTime.Value;
                }
            }
        }

        /// <summary>
        /// GNSS satellites used in position.
        /// </summary>
        /// <value>Current fix data. Effective satellites used for computing current position.</value>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int SatellitesInFix { get; set; }

        /// <summary>
        /// Sea level altitude is the base point's Z.
        /// </summary>
        [JsonIgnore]
        public double SeaLevelAltitude
        {
            get
            {
                return Z;
            }
            set
            {
                Z = value;
            }
        }

        /// <summary>
        /// Ground speed.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Speed? Speed { get; set; }

        /// <summary>
        /// When receiving GPS location, this value contains Universal Time (UTC). HH:MM:SS.CC
        /// </summary>
        public DateTime? TimeStamp
        {
            get { return _timeStamp; }
            set
            {
                if (value.HasValue)
                {
                    // Values of any kind are stored as UTC. ToUniversalTime treats an Unspecified
                    // value as local and shifts it.
                    if (value.Value.Kind != DateTimeKind.Utc)
                    {
                        value = value.Value.ToUniversalTime();
                    }
                }
                _timeStamp = value;
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? TrueHeading { get; set; }

        public void ApplyHeightOffset(double? offset)
        {
        }
        
        public static GnssPosition Average(ICollection<GnssPosition> positionsToAverage)
        {
            // Null or empty input gives null, not an empty position.
            if (positionsToAverage == null || positionsToAverage.Count == 0)
            {
                return null;
            }

            // Latitude, longitude and altitude are plain arithmetic means over all positions.
            double latitude = 0;
            double longitude = 0;
            double seaLevelAltitude = 0;
            double avgGeoidHeight = 0;
            // MaxValue marks "none seen". Together with the checks further down, positions with no
            // dilution or a zero dilution never produce a best value.
            double lowestHorizontalDilution = double.MaxValue;
            double lowestVerticalError = double.MaxValue;
            double lowestPositionDilution = double.MaxValue;
            Speed avgSpeed = new Speed();
            int highestSatellitesInFix = 0;
            int totalFixQuality = 0;
            int totalFixType = 0;
            int avgGeoidHeightCount = 0;
            int avgSpeedCount = 0;
            
            AngularMovingAverage trueHeadingAverager = new AngularMovingAverage(positionsToAverage.Count);
            AngularMovingAverage magneticHeadingAverager = new AngularMovingAverage(positionsToAverage.Count);
            
            var errors = new List<double>();
            // Provider name, correction source and SRID are seeded from the first position. They
            // survive only if every position has the same value, and any difference nulls them.
            var correctionSource = positionsToAverage.First().CorrectionSource;
            var positionProviderName = positionsToAverage.First().PositionProviderName;
            var srid = positionsToAverage.First().Srid;

            HashSet<string> geoidModelNames = new HashSet<string>();
            foreach (var p in positionsToAverage)
            {
                if (p.PositionProviderName != positionProviderName)
                {
                    positionProviderName = null;
                }

                if (p.CorrectionSource != correctionSource)
                {
                    correctionSource = null;
                }

                if (p.Srid != srid)
                {
                    srid = null;
                }

                latitude += p.Latitude;
                longitude += p.Longitude;
                seaLevelAltitude += p.SeaLevelAltitude;

                // The highest satellite count is kept, not the mean.
                if (p.SatellitesInFix > highestSatellitesInFix)
                {
                    highestSatellitesInFix = p.SatellitesInFix;
                }

                // Geoid height is averaged only over positions that have one, using its own count.
                if (p.GeoidHeight != null)
                {
                    avgGeoidHeight += p.GeoidHeight.Value;
                    avgGeoidHeightCount++;
                }

                // Distinct model names are collected and joined with ";". With none, the result is
                // an empty string, not null.
                if (!string.IsNullOrEmpty(p.GeoidModelName))
                {
                    geoidModelNames.Add(p.GeoidModelName);
                }

                // Only headings that are present feed the angular averagers, which are sized to
                // the full count.
                if (p.TrueHeading != null)
                {
                    trueHeadingAverager.AddAngle(p.TrueHeading.Value);
                }

                if (p.MagneticHeading != null)
                {
                    magneticHeadingAverager.AddAngle(p.MagneticHeading.Value);
                }

                // Speed is averaged over positions that carry one, dividing meters per second by
                // that count.
                if (p.Speed != null)
                {
                    avgSpeed += p.Speed.Value;
                    avgSpeedCount++;
                }

                totalFixQuality += (int)p.FixQuality;
                totalFixType += (int)p.FixType;

                if (p.Accuracy != null)
                {
                    if (p.Accuracy.HorizontalDilution != null && p.Accuracy.HorizontalDilution < lowestHorizontalDilution)
                    {
                        lowestHorizontalDilution = p.Accuracy.HorizontalDilution.Value;
                    }

                    if (p.Accuracy.VerticalDilution != null && p.Accuracy.VerticalDilution < lowestVerticalError)
                    {
                        lowestVerticalError = p.Accuracy.VerticalDilution.Value;
                    }

                    if (p.Accuracy.PositionalDilution != null && p.Accuracy.PositionalDilution < lowestPositionDilution)
                    {
                        lowestPositionDilution = p.Accuracy.PositionalDilution.Value;
                    }

                    // Only positive error estimates are averaged. Zero or missing ones are skipped
                    // rather than pulling the mean down.
                    if (p.Accuracy.EstimatedHorizontalError != null && p.Accuracy.EstimatedHorizontalError.Value > 0)
                    {
                        errors.Add(p.Accuracy.EstimatedHorizontalError.Value);
                    }
                }
            }

            var avgLatitude = latitude / positionsToAverage.Count;
            var avgLongitude = longitude / positionsToAverage.Count;
            var avgSeaLevelAltitude = seaLevelAltitude / positionsToAverage.Count;
            // The defaults come from the last position in the collection's enumeration order,
            // which also supplies the TimeStamp.
            var avgFixQuality = positionsToAverage.Last().FixQuality;
            var avgFixType = positionsToAverage.Last().FixType;
            try
            {
                // This is the mean of the enum values, rounded up. Qualities 1, 1 and 2 give 4 / 3
                // = 1.33, which becomes 2.
                avgFixQuality = (FixQuality)Math.Ceiling((totalFixQuality + 0f) / (positionsToAverage.Count + 0f));
                avgFixType = (FixType)Math.Ceiling((totalFixType + 0f) / (positionsToAverage.Count + 0f));
            }
            catch
            {
                // Keep the FixQuality from above
            }

            double? avgGeoid = null;
            if (avgGeoidHeightCount > 0 && !double.IsNaN(avgGeoidHeight))
            {
                avgGeoid = avgGeoidHeight / avgGeoidHeightCount;
            }

            var joinedGeoidModelName = string.Join(";", geoidModelNames);

            double? bestHorizontalDilution = null;
            // Zero counts as missing, so only a positive dilution that was actually seen is
            // reported.
            if (lowestHorizontalDilution > 0 && lowestHorizontalDilution < double.MaxValue)
            {
                bestHorizontalDilution = lowestHorizontalDilution;
            }
            double? bestVerticalError = null;
            if (lowestVerticalError > 0 && lowestVerticalError < double.MaxValue)
            {
                bestVerticalError =lowestVerticalError;
            }
            double? bestPositionDilution = null;
            if (lowestPositionDilution > 0 && lowestPositionDilution < double.MaxValue)
            {
                bestPositionDilution = lowestPositionDilution;
            }

            var accuracy = new GnssPositionAccuracy(bestHorizontalDilution, bestVerticalError, bestPositionDilution);

            if (errors.Count > 0)
            {
                var avgHorizontalError = errors.Average();
                if (avgHorizontalError > 0)
                {
                    accuracy.EstimatedHorizontalError = avgHorizontalError;
                }
            }

            Speed? finalAvgSpeed = null;
            if (avgSpeedCount > 0)
            {
                finalAvgSpeed = new Speed(avgSpeed.MetersPerSecond / avgSpeedCount);
            }
            
            // ReceiveTime is not set, so GetElapsedTime on the result uses TimeStamp.
            // AveragedPositions records how many fixes went in.
            var averagedPosition = new GnssPosition
                             {
                                 Latitude = avgLatitude, 
                                 Longitude = avgLongitude, 
                                 SeaLevelAltitude = avgSeaLevelAltitude, 
                                 GeoidHeight = avgGeoid, 
                                 GeoidModelName = joinedGeoidModelName,
                                 Speed = finalAvgSpeed, 
                                 Accuracy = accuracy, 
                                 TrueHeading = trueHeadingAverager.Average, 
                                 MagneticHeading = magneticHeadingAverager.Average,
                                 FixType = avgFixType,
                                 FixQuality = avgFixQuality, 
                                 SatellitesInFix = highestSatellitesInFix, 
                                 TimeStamp = positionsToAverage.Last().TimeStamp, 
                                 AveragedPositions = positionsToAverage.Count,
                                 Srid = srid,
                                 CorrectionSource = correctionSource,
                                 PositionProviderName = positionProviderName
                             };
            
            return averagedPosition;
        }
        
        #region Object Extension Methods

        /// <summary>
        /// Returns consistently formatted and parseable string a double value.
        /// Used for file persistance and sharing between devices.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="format">The format.</param>
        /// <param name="formatProvider">The passed culture parameters for the string to be parsed by.</param>
        /// <param name="isLongitude">Indicates if the position is longitude.</param>
        /// <returns></returns>
        public static string ToString(double position, string format, IFormatProvider formatProvider, bool isLongitude)
        {
            // These letters are fixed, unlike ToStringLatitude and ToStringLongitude, which take
            // the first character of the localized abbreviations.
            var positiveIndicator = isLongitude ? 'E' : 'N';
            var negativeIndicator = isLongitude ? 'W' : 'S';

            return ToString(format, formatProvider, position, negativeIndicator, positiveIndicator);
        }

        /// <summary>  
        /// Returns a consistently formatted and parseable string of a latitude or logitude.  
        /// Used for file persistance and sharing between devices.  
        /// </summary>  
        /// <param name="format">The format string.</param>  
        /// <param name="decimalDegrees">The latitude or longitude value.</param>  
        /// <param name="negativeIndicator">The negative indicator for 'I'.</param>  
        /// <param name="positiveIndicator">The positive indicator for 'I'.</param>  
        /// <param name="formatProvider">Specify the Culture info (eg: 1,123.45 or 1.123,45 formats)</param>  
        /// <returns>  
        /// A consistently formatted and parsable string of a longitude or a latitude value.  
        /// </returns>  
        /// <exception cref="ArgumentException">  
        /// Invalid Format Specifier
        /// </exception>  
        public static string ToString(string format, IFormatProvider formatProvider, double decimalDegrees, char negativeIndicator, char positiveIndicator)  
        {  
            // The upper-cased copy drives validation and layout. The original is kept because the
            // case of each specifier chooses the output number format below.
            var originalFormat = format;  
            format = format.ToUpperInvariant();  
  
            if (string.IsNullOrEmpty(format))  
            {  
                throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");  
            }  
  
            // Any whitespace is allowed in addition to the listed characters.
            foreach (var c in format)  
            {  
                if (!char.IsWhiteSpace(c) && !ValidFormatCharacters.Contains(c.ToString()))  
                {  
                    throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");  
                }  
            }  
  
            // Degree, Direction, or Int  
            if (!format.StartsWith("D") && !format.StartsWith("I"))  
            {  
                throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");  
            }  
  
            // Ensure only one direction indicator format in the string  
            int dirIndicatorCount = 0;  
            foreach (var c in format)  
            {  
                if (c == 'I')  
                {  
                    dirIndicatorCount++;  
                }  
            }  
            if (dirIndicatorCount > 1)  
            {  
                throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");  
            }  
  
            StringBuilder stringBuilder = new StringBuilder(30);  
            char lastChar = '0';  
            char originalLastChar = '0';  
            int count = 0;  
  
            // If value is NaN (Not a Number) return null  
            if (double.IsNaN(decimalDegrees))  
            {  
                return null;  
            }  
  
            decimal d;  
            try  
            {  
                // Convert.ToDecimal throws OverflowException for infinities and for values beyond
                // decimal range; these also yield null.
                d = Convert.ToDecimal(decimalDegrees);  
            }  
            catch (OverflowException)  
            {  
                return null;  
            }  
  
            int decIndex = format.IndexOf('.');  
            bool hasDecimalSeconds = decIndex != -1;  
              
            // Verify that there are additional characters after the decimal point  
            if (hasDecimalSeconds && decIndex >= format.Length - 1)   
            {  
                throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");  
            }  
  
            // Count the decimal places used for rounding  
            int decimalPlaces = 0;  
            // This counts the D, M or S characters directly after the first '.', which set the
            // rounding. "DD.DDDDDDDDD" gives 9.
            while (decIndex + 1 + decimalPlaces < format.Length && new[] { 'D', 'M', 'S' }.Contains(format[decIndex + 1 + decimalPlaces]))  
            {  
                decimalPlaces++;  
            }  
  
            bool isFirstDecimalCharacter = false;  
            char firstDecimalCharacter = '0';  
              
            // Begin building the appropriate values for each format  
            // For instance, value -76.3764  
            // Becomes 76° 22.584  
            // Or    76.3764    
  
            int degrees = (int)d; // -76  
            // Fractions use absolute values, so a negative coordinate splits the same way as a
            // positive one. For -76.3764 the seconds are 0.584 × 60 = 35.04.
            decimal degreesFraction = Math.Abs(d) - Math.Abs(degrees);  
            decimal minutesNotTruncated = degreesFraction * 60;  
              
            int minutesTruncated = (int)minutesNotTruncated;  
            // Minutes lying within Epsilon below a whole number are rounded up to it. So
            // 22.99999999998 becomes 23 minutes with about 0.00000000003 left over, instead of 22
            // minutes and 59.999 seconds of conversion noise.
            int minutesTruncatedAddPlacesForComparison = (int)(minutesNotTruncated + Epsilon);  
            if (minutesTruncatedAddPlacesForComparison != minutesTruncated)  
            {  
                minutesTruncated = minutesTruncatedAddPlacesForComparison;  
                minutesNotTruncated = degreesFraction * 60 + Epsilon;  
            }  
              
            decimal minutesFraction = Math.Abs(minutesNotTruncated) - Math.Abs(minutesTruncated);  
            decimal secondsNotTruncated = minutesFraction * 60;  
            // Seconds are rounded to the requested places before the whole and fractional parts
            // are split, so the fraction printed later matches that rounding.
            secondsNotTruncated = Math.Round(secondsNotTruncated, decimalPlaces);  
            int secondsTruncated = (int)secondsNotTruncated;  
            decimal secondsInt = Math.Abs(secondsNotTruncated) - Math.Abs(secondsTruncated);  
  
            bool hasMinutes = format.Contains("M");  
            bool hasSeconds = format.Contains("S");  
            bool hasIntDirections = format.Contains("I");  
            // A seconds specifier requires a minutes specifier.
            if (hasSeconds)  
            {  
                if (!hasMinutes)  
                {  
                    throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");  
                }  
            }  
  
            int formatLength = format.Length;  
            int formatPosition = 0;  
  
            // Iterate through each character in the input format.  
            foreach (char c in format)  
            {  
                // The format characters upper-case to single characters, so positions in the
                // original and upper-cased strings line up.
                char originalChar = originalFormat[formatPosition];  
                formatPosition++;  
  
                // Runs of the same specifier collapse into one token, and only the count is kept,
                // so "DDD" and "D" print the same whole degrees. A run is written out when a
                // different character arrives, or at the last character of the format, which
                // flushes the run in progress.
                if (lastChar == c && formatPosition != formatLength && !(isFirstDecimalCharacter && firstDecimalCharacter != '0'))   
                {  
                    count++;  
                    continue;  
                }  
  
                if (lastChar != '0' && count != 0)  
                {  
                    if (!char.IsWhiteSpace(c))  
                    {  
                        // The first non-space specifier after the separator must be D, M, S or I.
                        // It is recorded so that this check runs only once.
                        if (isFirstDecimalCharacter && firstDecimalCharacter == '0')  
                        {  
                            switch (c)  
                            {  
                                case 'D':  
                                case 'M':  
                                case 'S':  
                                    break;  
                                default:  
                                    if (c != 'I')  
                                    {  
                                        throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");  
                                    }  
                                    break;  
                            }  
                            firstDecimalCharacter = c;  
                        }  
                        else if (isFirstDecimalCharacter)  
                        {  
                            if (c != 'D' || c != 'M' || c != 'S' || c != 'I')  
                            {  
                                throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");  
                            }  
                        }  
                    }  
  
                    // The letter case in the caller's format picks the number format for
                    // fractional parts. A lower-case specifier uses "G", which drops trailing
                    // zeros. An upper-case one uses fixed-point "N" with exactly decimalPlaces
                    // digits.
                    string formatType = originalLastChar == Char.ToLower(lastChar) ? "G" : "N";  
                    switch (lastChar)  
                    {  
                        case 'I':  
                            if (decimalDegrees < 0)  
                            {  
                                stringBuilder.Append(negativeIndicator);  
                            }  
                            else  
                            {  
                                stringBuilder.Append(positiveIndicator);  
                            }  
                            break;  
  
                        case 'D':  
                            if (isFirstDecimalCharacter)  
                            {  
                                SmartAppend(degreesFraction, formatType, decimalPlaces, stringBuilder, formatProvider);  
                                stringBuilder.Append("°");  
                            }  
                            else  
                            {  
                                // An int has no negative zero, so for values between -1 and 0 the
                                // sign is written explicitly, giving "-0" for -0.5. Providers that
                                // are not a CultureInfo fall back to the current culture's sign.
                                if (degrees == 0 && decimalDegrees < 0)  
                                {  
                                    var effectiveCulture = formatProvider as CultureInfo ?? CultureInfo.CurrentCulture;  
                                    stringBuilder.Append(effectiveCulture.NumberFormat.NegativeSign);  
                                }  
                                stringBuilder.Append(hasIntDirections ? Math.Abs(degrees).ToString(formatProvider) : degrees.ToString(formatProvider));  
                                // A degree sign follows whole degrees only when minutes come
                                // after. The fractional-degree path always adds one.
                                if (hasMinutes)  
                                {  
                                    stringBuilder.Append("°");  
                                }  
                            }  
                            break;  
  
                        case 'M':  
                            if (isFirstDecimalCharacter)  
                            {  
                                SmartAppend(minutesFraction, formatType, decimalPlaces, stringBuilder, formatProvider);  
                                stringBuilder.Append("'");  
                            }  
                            else  
                            {  
                                stringBuilder.Append(minutesTruncated.ToString(formatProvider));  
                                if (hasSeconds)  
                                {  
                                    stringBuilder.Append("'");  
                                }  
                            }  
                            break;  
  
                        case 'S':  
                            if (isFirstDecimalCharacter)  
                            {  
                                SmartAppend(secondsInt, formatType, decimalPlaces, stringBuilder, formatProvider);  
                                stringBuilder.Append("\"");  
                            }  
                            else  
                            {  
                                // With a decimal part, the whole seconds are truncated and the
                                // fraction follows. Without one, the seconds are rounded to a
                                // whole number.
                                if (hasDecimalSeconds)  
                                {  
                                    stringBuilder.Append(secondsTruncated.ToString(formatProvider));  
                                }  
                                else  
                                {  
                                    stringBuilder.Append(Math.Round(secondsNotTruncated).ToString(formatProvider));  
                                }  
                            }  
                            break;  
  
                        case '.':  
                            if (isFirstDecimalCharacter)  
                            {  
                                throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");  
                            }  
                            // The separator comes from the provider's NumberFormatInfo, or '.'
                            // when the provider supplies none.
                            NumberFormatInfo numberFormat = (NumberFormatInfo)formatProvider.GetFormat(typeof(NumberFormatInfo));  
                            if (numberFormat != null)  
                            {  
                                stringBuilder.Append(numberFormat.NumberDecimalSeparator);  
                            }  
                            else  
                            {  
                                stringBuilder.Append('.');  
                            }  
                            isFirstDecimalCharacter = true;  
                            // When the separator is followed by a single specifier at the end of
                            // the format, that specifier never starts a run of its own, so its
                            // fraction is written here.
                            if (formatPosition == formatLength)  
                            {  
                                switch (c)  
                                {  
                                    case 'D':  
                                        SmartAppend(degreesFraction, formatType, decimalPlaces, stringBuilder, formatProvider);  
                                        stringBuilder.Append("°");  
                                        break;  
                                    case 'M':  
                                        SmartAppend(minutesFraction, formatType, decimalPlaces, stringBuilder, formatProvider);  
                                        stringBuilder.Append("'");  
                                        break;  
                                    case 'S':  
                                        SmartAppend(secondsInt, formatType, decimalPlaces, stringBuilder, formatProvider);  
                                        stringBuilder.Append("\"");  
                                        break;  
                                }  
                            }  
                            break;  
  
                        default:  
                            stringBuilder.Append(lastChar);  
                            break;  
                    }  
                }  
                originalLastChar = originalChar;  
                lastChar = c;  
                count = 1;  
            }  
  
            if (lastChar == 'I')  
            {  
                if (decimalDegrees < 0)  
                {  
                    stringBuilder.Append(negativeIndicator);  
                }  
                else  
                {  
                    stringBuilder.Append(positiveIndicator);  
                }  
            }  
  
            return stringBuilder.ToString();  
        }  

        /// <summary>
        /// Parses an entered ordinate: a plain number in the current culture, else a lat/lng text in
        /// <see cref="StringFormat"/>. Null when neither parses.
        /// </summary>
        public static double? ParseCoordinate(string text)
        {
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value))
            {
                return value;
            }

            return TryParse(text, StringFormat, out double point, CultureInfo.CurrentCulture) ? point : null;
        }

        /// <summary>
        /// Parses a string value into a lat/lng value.
        /// </summary>
        public static bool TryParse(string stringValue, string format, out double point, CultureInfo cultureInfo)
        {
            // Upper-casing lets lower-case specifiers parse like upper-case ones.
            format = format.ToUpper();

            if (string.IsNullOrEmpty(stringValue))
            {
                point = Double.NaN;
                return false;
            }

            if (string.IsNullOrEmpty(format))
            {
                point = Double.NaN;
                return false;
            }

            foreach (var c in format)
            {
                // Reject unknown Format Specifier in format string
                if (!ValidFormatCharacters.Contains(c.ToString()))
                {
                    point = Double.NaN;
                    return false;
                }
            }

            // Degree, Direction, or Int
            if (!format.StartsWith("D") && !format.StartsWith("I"))
            {
                point = Double.NaN;
                return false;
            }

            // Ensure only one direction indicator format in the string
            int dirIndicatorCount = 0;
            foreach (var c in format)
            {
                if (c == 'I')
                {
                    dirIndicatorCount++;
                }
            }
            if (dirIndicatorCount > 1)
            {
                point = Double.NaN;
                return false;
            }

            bool hasMinutes = format.Contains("M");
            bool hasSeconds = format.Contains("S");
            bool hasDirectionIndicators = format.Contains("I");
            if (hasSeconds)
            {
                if (!hasMinutes)
                {
                    point = Double.NaN;
                    return false;
                }
            }

            string degreeAmount = string.Empty;
            string minuteAmount = string.Empty;
            string secondAmount = string.Empty;
            char lastChar = '\0';
            string unknownChars = string.Empty;

            ParseState state = ParseState.Start;

            // The text is read as a state machine. Digits go to the current field, '°' moves from
            // degrees to minutes, ''' moves to seconds and '"' moves to the end. A space moves to
            // the next field unless it directly follows one of those symbols.
            foreach (var c in stringValue)
            {
                bool isKnownChar = false;

                if (char.IsDigit(c))
                {
                    switch (state)
                    {
                        case ParseState.Start:
                            state = ParseState.Degrees;
                            degreeAmount += c.ToString();
                            break;

                        case ParseState.Degrees:
                            degreeAmount += c.ToString();
                            break;

                        case ParseState.Minutes:
                            if (hasMinutes)
                            {
                                minuteAmount += c.ToString();
                            }
                            else
                            {
                                // A digit in a minutes or seconds field that the format does not
                                // have fails the parse.
                                point = Double.NaN;
                                return false;
                            }
                            break;

                        case ParseState.Seconds:
                            if (hasSeconds)
                            {
                                secondAmount += c.ToString();
                            }
                            else
                            {
                                point = Double.NaN;
                                return false;
                            }
                            break;

                        // Digits after the last field are ignored.
                        case ParseState.End:
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                else if (c == 176) // Degree Symbol (°)
                {
                    if (state == ParseState.Degrees)
                    {
                        state = ParseState.Minutes;
                    }
                    else
                    {
                        point = Double.NaN;
                        return false;
                    }
                }
                else if (c == ' ')
                {
                    // Repeated spaces count as one separator.
                    if (lastChar == ' ')
                    {
                        continue;
                    }
                    switch (state)
                    {
                        // A leading space keeps degrees as the first field.
                        case ParseState.Start:
                            state = ParseState.Degrees;
                            break;

                        case ParseState.Degrees:
                            state = ParseState.Minutes;
                            break;

                        case ParseState.Minutes:
                            if (lastChar != 176) // End of Degree Symbol
                            {
                                state = ParseState.Seconds;
                            }
                            break;

                        case ParseState.Seconds:
                            if (lastChar != '\'')
                            {
                                state = ParseState.End;
                            }
                            break;

                        case ParseState.End:
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                else if (c == '\'')
                {
                    if (state == ParseState.Minutes)
                    {
                        state = ParseState.Seconds;
                    }
                    else
                    {
                        point = Double.NaN;
                        return false;
                    }
                }
                else if (c == '"')
                {
                    if (state == ParseState.Seconds)
                    {
                        state = ParseState.End;
                    }
                    else
                    {
                        point = Double.NaN;
                        return false;
                    }
                }
                else
                {
                    // Characters that are not digits, spaces or DMS symbols build up here until
                    // they form a direction indicator, a negative sign or a decimal separator.
                    // This is what allows indicators longer than one character. Setting
                    // isKnownChar keeps the check below from rejecting the partial token.
                    unknownChars += c.ToString();
                    isKnownChar = true;
                    // Direction text is recognized only when the format contains I, and south or
                    // west makes the degrees negative.
                    if (hasDirectionIndicators && ValidDirectionIndicators.Contains(unknownChars))
                    {
                        int? directionIndicator = DirectionIndicatorToInt(unknownChars);

                        if (directionIndicator != null && directionIndicator < 0)
                        {
                            if (string.IsNullOrEmpty(degreeAmount))
                            {
                                degreeAmount += cultureInfo.NumberFormat.NegativeSign;
                            }
                            else
                            {
                                // The indicator may follow the number, as in "76 22.584 W", so the
                                // sign goes in front of the digits already read.
                                degreeAmount = degreeAmount.Insert(0, cultureInfo.NumberFormat.NegativeSign);
                            }
                        }
                        unknownChars = string.Empty;
                    }
                    else if (hasDirectionIndicators && cultureInfo.NumberFormat.NegativeSign == unknownChars)
                    {
                        // Negative sign no longer valid unless it's marking the first degree value
                        point = Double.NaN;
                        return false;
                    }
                    else
                    {
                        switch (state)
                        {
                            case ParseState.Start:
                            case ParseState.Degrees:
                                // A negative sign or decimal separator is taken here only while
                                // reading degrees. A decimal separator here is valid only for
                                // decimal-degree formats without M or S.
                                if (unknownChars == cultureInfo.NumberFormat.NegativeSign)
                                {
                                    degreeAmount += unknownChars;
                                    unknownChars = string.Empty;
                                    break;
                                }
                                if (unknownChars == cultureInfo.NumberFormat.NumberDecimalSeparator)
                                {
                                    if (hasMinutes || hasSeconds)
                                    {
                                        point = Double.NaN;
                                        return false;
                                    }
                                    degreeAmount += unknownChars;
                                    unknownChars = string.Empty;
                                    break;
                                }
                                break;

                            case ParseState.Minutes:
                                if (unknownChars == cultureInfo.NumberFormat.NumberDecimalSeparator)
                                {
                                    minuteAmount += unknownChars;
                                    unknownChars = string.Empty;
                                    break;
                                }
                                break;

                            case ParseState.Seconds:
                                if (unknownChars == cultureInfo.NumberFormat.NumberDecimalSeparator)
                                {
                                    secondAmount += unknownChars;
                                    unknownChars = string.Empty;
                                    break;
                                }
                                break;

                            case ParseState.End:
                                break;

                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                }

                // A digit, space or symbol ends any pending token, and the text is rejected if
                // that token holds anything but whitespace.
                if (!isKnownChar)
                {
                    if (unknownChars != string.Empty && unknownChars.Length > 0)
                    {
                        foreach (char unknownChar in unknownChars)
                        {
                            if (!char.IsWhiteSpace(unknownChar))
                            {
                                point = Double.NaN;
                                return false;
                            }
                        }
                    }
                    unknownChars = string.Empty;
                }

                lastChar = c;
            }

            // Any text left at the end must be whitespace.
            if (!string.IsNullOrEmpty(unknownChars))
            {
                foreach (char unknownChar in unknownChars)
                {
                    if (!char.IsWhiteSpace(unknownChar))
                    {
                        point = Double.NaN;
                        return false;
                    }
                }
            }

            double degrees;
            if (!double.TryParse(degreeAmount, NumberStyles.Float | NumberStyles.AllowThousands, cultureInfo, out degrees))
            {
                point = Double.NaN;
                return false;
            }

            // The sign of the degrees is carried to minutes and seconds. For example, "-76° 22'
            // 35.04"" gives -76 - 22/60 - 35.04/3600 = -76.3764.
            int signIndicator = 1;
            if (degrees < 0 || degreeAmount.StartsWith(cultureInfo.NumberFormat.NegativeSign, StringComparison.Ordinal))
            {
                signIndicator = -1;
            }

            // Minutes and seconds are used only when the format has them and the text supplied
            // them. Seconds are never read without minutes.
            if (hasMinutes && !string.IsNullOrEmpty(minuteAmount))
            {
                double minutes;
                if (!double.TryParse(minuteAmount, NumberStyles.Float | NumberStyles.AllowThousands, cultureInfo, out minutes))
                {
                    point = Double.NaN;
                    return false;
                }
                if (hasSeconds && !string.IsNullOrEmpty(secondAmount))
                {
                    double seconds;
                    if (!double.TryParse(secondAmount, NumberStyles.Float | NumberStyles.AllowThousands, cultureInfo, out seconds))
                    {
                        point = Double.NaN;
                        return false;
                    }

                    point = degrees + ((minutes / 60) * signIndicator) + ((seconds / 60 / 60) * signIndicator);
                    return true;
                }

                point = degrees + ((minutes / 60) * signIndicator);
                return true;
            }

            point = degrees;
            return true;
        }

        /// <summary>
        /// Determines whether the specified <see cref="GnssPosition"/> is equivalent to another.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="other">The other.</param>
        /// <returns>
        ///   <c>true</c> if the specified position is equivalent; otherwise, <c>false</c>.
        /// </returns>
        public static bool AreEquivalent(GnssPosition position, GnssPosition other)
        {
            // This is stricter than Equals. Besides coordinates, speed and timestamp, it also
            // requires matching receive time, fix type and quality, satellite count, accuracy and
            // both headings. Two nulls are equivalent.
            if (position == null && other == null)
            {
                return true;
            }

            if (position != null && other == null)
            {
                return false;
            }

            if (position == null)
            {
                // other is not null or we would have returned above
                return false;
            }

            if (!position.Equals(other))
            {
                return false;
            }

            if (!Equals(position.ReceiveTime, other.ReceiveTime))
            {
                return false;
            }

            if (position.FixType != other.FixType)
            {
                return false;
            }

            if (position.FixQuality != other.FixQuality)
            {
                return false;
            }

            if (position.SatellitesInFix != other.SatellitesInFix)
            {
                return false;
            }

            if (!Equals(position.Accuracy, other.Accuracy))
            {
                return false;
            }

            if (position.TrueHeading != other.TrueHeading)
            {
                return false;
            }

            if (position.MagneticHeading != other.MagneticHeading)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines the color of the GNSS quality indicator.
        /// </summary>
        /// <value>
        /// The GNSS quality color.
        /// </value>
        public static string GetGnssQualityColor(GnssPosition position)
        {
            if (position == null)
            {
                return NoPositionColor;
            }

            // An invalid quality with a known fix type is coloured by fix type. Other invalid
            // fixes fall through to the accuracy colour below.
            if (position.FixQuality == FixQuality.Invalid)
            {
                switch (position.FixType)
                {
                    case FixType.NotAvailable:
                        return "#FF0000"; // Red

                    case FixType.TwoDimensional:
                        return "#FFD700"; // Gold / Yellow

                    case FixType.ThreeDimensional:
                        return "#32CD32"; // Limegreen
                }
            }

            switch (position.FixQuality)
            {
                case FixQuality.Invalid:
                    return GetAccuracyColor(position) ?? "#ff5252"; // Android No Fix (Red)

                // Standard fixes with a 2D or 3D type use fixed colours. Any other type uses the
                // estimated error when present.
                case FixQuality.GPS:
                    switch (position.FixType)
                    {
                        case FixType.TwoDimensional:
                            return "#FFC107"; // Yellow
                        case FixType.ThreeDimensional:
                            return "#8BC34A"; // Green
                        default:
                            return GetAccuracyColor(position) ?? "#FFC107"; // Standard GNSS (Android: Yellow/Green)
                    }

                case FixQuality.DGPS:
                    return "#00BFFF"; // Cyan/Blue

                case FixQuality.PPS:
                    return "#7C4DFF"; // Deep Purple (Android)

                case FixQuality.RTK:
                case FixQuality.RTKFloat:
                    return "#00BFFF"; // cyan/blue

                case FixQuality.DeadReckoning:
                case FixQuality.Manual:
                case FixQuality.Simulation:
                    return GetAccuracyColor(position) ?? "#64FFDA"; // Teal (Android) App Defaults

                case FixQuality.WAAS:
                    return "#2979FF"; // Blue (Android)
            }

            // Quality values not listed take the accuracy colour or the fallback.
            return GetAccuracyColor(position) ?? "#ffebee"; // Something went wrong
        }

        public static string GetAccuracyColor(GnssPosition position) {
            // These are bands of estimated horizontal error: below 1, below 3, below 5, and
            // otherwise the last colour. The result is null without an estimate, so callers pick
            // their own default. position must not be null, but its Accuracy may be.
            if (position.Accuracy?.EstimatedHorizontalError != null) {

                var estimatedHorizontalError = position.Accuracy.EstimatedHorizontalError.Value;

                if (estimatedHorizontalError < 1) {
                    return "#00BFFF";
                }

                if (estimatedHorizontalError < 3) {
                    return "#2ECC71";
                }
                if (estimatedHorizontalError < 5) {
                    return "#FFC107";
                }

                return "#FF0000";
            }
            return null;
        }

        #endregion Object Extension Methods

        #region Public Methods

        /// <summary>
        /// Returns the elapsed time since position was obtained.
        /// </summary>
        /// <returns>Returns the elapsed time since position was obtained.</returns>
        public TimeSpan GetElapsedTime()
        {
            // Receive time takes precedence because it is measured on the monotonic stopwatch. The
            // TimeStamp fallback depends on the device clock agreeing with the receiver's UTC.
            if (_receiveTime != null)
            {
                var ticks = _stopWatch?.Elapsed.Ticks ?? 0;
                // ?? 0 covers a missing stopwatch, leaving only the offset.
                return TimeSpan.FromTicks(ticks + _receiveTimeOffset.Ticks);
            }

            if (TimeStamp != null)
            {
                return DateTime.UtcNow - TimeStamp.Value;
            }

            // Reached when neither time is known, as for a position from the parameterless
            // constructor.
            throw new InvalidOperationException("No Receive time set to compute elapsed time");
        }

        /// <summary>
        /// Determines whether the specified <see cref="object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // This requires an exact type match, so a subclass instance never equals a
            // GnssPosition with the same values.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((GnssPosition)obj);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-xor wrap on overflow instead of throwing in a
            // checked build.
            unchecked
            {
                var hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ Longitude.GetHashCode();
                hashCode = (hashCode * 397) ^ Latitude.GetHashCode();
                hashCode = (hashCode * 397) ^ Speed.GetHashCode();
                hashCode = (hashCode * 397) ^ TimeStamp.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Converts lat/lon to consistent DD.DDDDDDDDD representation.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The same format is used for both coordinates, in the current culture, joined as
            // "latitude, longitude".
            return ToString(StringFormat, StringFormat);
        }

        /// <summary>
        /// Copies the values of another position into this instance.
        /// </summary>
        /// <param name="position">The position to copy.</param>
        public void InitializeFromGeoPosition(GnssPosition position)
        {
            // position must not be null. Values are copied through the setters, so TimeStamp is
            // normalized to UTC, and ReceiveTime restarts the stopwatch with an offset from now,
            // keeping elapsed time continuous. Accuracy is assigned, not cloned. Srid,
            // CorrectionSource, CorrectionAge and AntennaHeight are not copied.
            TimeStamp = position.TimeStamp;
            Latitude = position.Latitude;
            Longitude = position.Longitude;
            SeaLevelAltitude = position.SeaLevelAltitude;
            GeoidHeight = position.GeoidHeight;
            GeoidModelName = position.GeoidModelName;
            Accuracy = position.Accuracy;
            Speed = position.Speed;
            TrueHeading = position.TrueHeading;
            FixQuality = position.FixQuality;
            MagneticHeading = position.MagneticHeading;
            SatellitesInFix = position.SatellitesInFix;
            FixType = position.FixType;
            ReceiveTime = position.ReceiveTime;
            PositionProviderName = position.PositionProviderName;
            PositionSourceType = position.PositionSourceType;
            AveragedPositions = position.AveragedPositions;
        }

        /// <summary>
        /// Returns a consistently formatted and parseable string of latitude and longitude values.
        /// Used for file persistance and sharing between devices.
        /// </summary>
        /// <returns>
        /// A consistently formatted and parseable string of latitude and longitude values.
        /// </returns>
        public string ToString(string latFormat, string lngFormat)
        {
            // A NaN coordinate makes the formatter return null, which string.Format writes as an
            // empty part.
            return string.Format("{0}, {1}", ToStringLatitude(latFormat, CultureInfo.CurrentCulture), ToStringLongitude(lngFormat, CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Returns a consistently formatted and parseable string of latitude and longitude values.
        /// Used for file persistance and sharing between devices.
        /// </summary>
        /// <returns>
        /// A consistently formatted and parseable string of latitude and longitude values.
        /// </returns>
        public string ToString(string format)
        {
            return string.Format("{0}, {1}", ToStringLatitude(format, CultureInfo.CurrentCulture), ToStringLongitude(format, CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Returns a consistently formatted and parseable string of latitude and longitude values.
        /// Used for file persistance and sharing between devices.
        /// </summary>
        /// <returns>
        /// A consistently formatted and parseable string of latitude and longitude values.
        /// </returns>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            return string.Format("{0}, {1}", ToStringLatitude(format, formatProvider), ToStringLongitude(format, formatProvider));
        }

        /// <summary>
        /// Returns a consistently formatted and parseable string of the latitude value.
        /// Used for file persistance and sharing between devices.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="formatProvider">The format provider.</param>
        /// <returns>A consistently formatted and parseable string of the latitude value.</returns>
        public string ToStringLatitude(string format, IFormatProvider formatProvider)
        {
            // Negative values take the first character of the localized south abbreviation, and
            // all others take the north one.
            return ToString(format, formatProvider, Latitude, Properties.Resources.Abr_S.ToCharArray()[0], Properties.Resources.Abr_N.ToCharArray()[0]);
        }

        /// <summary>
        /// Returns a consistently formatted and parseable string of the longitude value.
        /// Used for file persistance and sharing between devices.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="formatProvider">The format provider.</param>
        /// <returns>A consistently formatted and parseable string of the longitude value.</returns>
        public string ToStringLongitude(string format, IFormatProvider formatProvider)
        {
            return ToString(format, formatProvider, Longitude, Properties.Resources.Abr_W.ToCharArray()[0], Properties.Resources.Abr_E.ToCharArray()[0]);
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Determines whether the specified <see cref="GnssPosition" /> is equal to this instance.
        /// </summary>
        /// <param name="other">The <see cref="GnssPosition" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="GnssPosition" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        protected bool Equals(GnssPosition other)
        {
            // Point3D equality is checked first. Latitude and longitude compare with
            // double.Equals, under which NaN equals NaN, so two positions built from unusable
            // sentences can match here.
            if (!base.Equals(other))
            {
                return false;
            }

            if (!Latitude.Equals(other.Latitude))
            {
                return false;
            }

            if (!Longitude.Equals(other.Longitude))
            {
                return false;
            }

            // Speed and TimeStamp must match too. Fix details, accuracy and headings are left to
            // AreEquivalent.
            if (!Speed.Equals(other.Speed))
            {
                return false;
            }

            if (!TimeStamp.Equals(other.TimeStamp))
            {
                return false;
            }
            return true;
        }

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Converts the degress/minutes into a decimal.
        /// </summary>
        /// <param name="degrees">The degrees.</param>
        /// <param name="minutes">The minutes.</param>
        /// <returns>The position in decimal degrees, e.g. 48.7331599 degrees.</returns>
        private static double DegreesMinutesToDecimal(int degrees, double minutes)
        {
            // Degrees are expected non-negative here, because callers apply the hemisphere sign
            // afterwards.
            return degrees + (minutes / 60);
        }

        /// <summary>
        /// Returns the sign of the value based on a N/S/E/W value.
        /// </summary>
        /// <param name="unknownChars">The direction indicator text.</param>
        /// <returns>1 for north/east, -1 for south/west, otherwise null.</returns>
        private static int? DirectionIndicatorToInt(string unknownChars)
        {
            // The text is upper-cased before comparison with the localized abbreviations. Anything
            // else gives null, which leaves the sign unchanged.
            var upperCaseString = unknownChars.ToUpper();

            if (upperCaseString.Equals(Resources.Abr_N) || upperCaseString.Equals(Resources.Abr_E))
            {
                return 1;
            }

            if (upperCaseString.Equals(Resources.Abr_W) || upperCaseString.Equals(Resources.Abr_S))
            {
                return -1;
            }

            return null;
        }

        /// <summary>
        /// "Smartly" appends decimal places, based on whether or not they are needed.
        /// Used by ToString(string format,....).
        /// </summary>
        /// <param name="decimalValue">The value to append.</param>
        /// <param name="formatType">Type of the format. Can be a "normal" or a "general" format.</param>
        /// <param name="decimalPlaces">The decimal places.</param>
        /// <param name="stringBuilder">The string builder.</param>
        /// <param name="formatProvider">The format provider.</param>
        private static void SmartAppend(decimal decimalValue, string formatType, int decimalPlaces, StringBuilder stringBuilder, IFormatProvider formatProvider)
        {
            // Builds a format such as "N9" or "G9" from the type and the place count. The values
            // passed in are fractions in [0, 1), so the text starts with "0" and a one-character
            // separator that Substring(2) strips. For 0.3764 with "N9", "0.376400000" becomes
            // "376400000".
            var unformattedValue = decimalValue.ToString(string.Format(formatProvider, "{1}{0}", decimalPlaces, formatType));
            if (unformattedValue.Length > 2)
            {
                // "G" switches to exponent notation for very small fractions. If the exponent
                // exceeds the places requested, the value rounds away and the separator is
                // removed. Otherwise the value is rewritten with a "#." pattern and the point is
                // dropped, so 1E-06 with 9 places gives "000001".
                if (unformattedValue.Contains("E-"))
                {
                    var exponentStart = unformattedValue.IndexOf("E-", StringComparison.Ordinal);
                    try
                    {
                        var exponent = unformattedValue.Substring(exponentStart + 2);
                        var exponentValue = Convert.ToInt32(exponent);
                        if (exponentValue > decimalPlaces)
                        {
                            stringBuilder.Remove(stringBuilder.Length - 1, 1);
                        }
                        else
                        {
                            var pattern = "#.";
                            for (var i = 0; i < decimalPlaces; i++)
                            {
                                pattern += "#";
                            }
                            unformattedValue = decimalValue.ToString(pattern, formatProvider).Replace(".", string.Empty);
                            stringBuilder.Append(unformattedValue);
                        }
                    }
                    catch (FormatException)
                    {
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                    }
                    catch (OverflowException)
                    {
                    }
                }
                else
                {
                    unformattedValue = unformattedValue.Substring(2);
                    stringBuilder.Append(unformattedValue);
                }
            }
            else
            {
                // A fraction formatted as just "0" has no digits to show, so the separator
                // appended just before it is removed. "DD.ddd" on 76.0 gives "76°" rather than
                // "76.°".
                stringBuilder.Remove(stringBuilder.Length - 1, 1);
            }
        }
        #endregion Private Methods

        /// <summary>
        /// Fields are read in this order, and every transition only moves forward.
        /// </summary>
        private enum ParseState
        {
            Start,
            Degrees,
            Minutes,
            Seconds,
            End
        }
    }
}
