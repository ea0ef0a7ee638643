using System;
using GARRINIX.Nmea;
using Newtonsoft.Json;

namespace GARRINIX.Positioning
{
	/// <summary>
	/// Holds dilution values and error estimates merged from several receiver sentences. Each
	/// Update method either overwrites fields or fills only missing ones.
	/// </summary>
	public class GnssPositionAccuracy
    {
        private double? _estimatedHorizontalError;

        public GnssPositionAccuracy(double? hDop, double? vDop, double? pDop)
        {
            HorizontalDilution = hDop;
            VerticalDilution = vDop;
            PositionalDilution = pDop;
        }

        internal GnssPositionAccuracy()
        {
        }

        /// <summary>
        /// Every value is null. The one instance is shared by all users of Empty.
        /// </summary>
        public static readonly GnssPositionAccuracy Empty = new GnssPositionAccuracy();

        /// <summary>
        /// The estimated horizontal error, in meters.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? EstimatedHorizontalError
        {
            get
            {
                // Both component errors, when present, take precedence over any stored value; e.g.
                // 3 m latitude and 4 m longitude give 5 m. A stored value shows only while either
                // component is null.
                if (LatitudeErrorEstimation.HasValue && LongitudeErrorEstimation.HasValue)
                {
                    return Math.Sqrt(Math.Pow(LongitudeErrorEstimation.Value, 2) +
                                     Math.Pow(LatitudeErrorEstimation.Value, 2));
                }

                return _estimatedHorizontalError;
            }
            set => _estimatedHorizontalError = value;
        }

        /// <summary>
        /// Gets the estimated vertical error, in meters.
        /// </summary>
        /// <remarks>
        /// <para>This property is calculated using sources of error and the <see cref="VerticalDilution"/> property. Using a different
        /// contributing error sources could improve accuracy.</para>
        /// </remarks>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? EstimatedVerticalError { get; set; }

        /// <summary>
        /// Gets the Horizontal Dilution of Precision as a unit-less value.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? HorizontalDilution { get; set; }

        /// <summary>
        /// Gets the standard deviation of the residual latitude error, in meters.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? LatitudeErrorEstimation { get; set; }

        /// <summary>
        /// Gets the standard deviation of the residual longitude error, in meters.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? LongitudeErrorEstimation { get; set; }

        /// <summary>
        /// The expected residual error for the excluded measurement, if any, in meters. 
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? ExcludedMeasurementErrorEstimate { get; set; }

        /// <summary>
        /// Gets the Position (spatial 3D) Dilution of Precision as a unit-less value.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? PositionalDilution { get; set; }

        /// <summary>
        /// The PRN of failed satellite, if any, or null
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? PrnOfFailedSatellite { get; set; }

        /// <summary>
        /// The standard deviation of the position, in meters.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? StandardDeviationOfPosition { get; set; }

        /// <summary>
        /// Gets the Vertical Dilution of Precision as a unit-less value.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? VerticalDilution { get; set; }

        /// <summary>
        /// Compares only the dilutions and the two estimated errors. The latitude and longitude
        /// components count only through the derived horizontal error. GBS fields such as the
        /// failed PRN are ignored.
        /// </summary>
        protected bool Equals(GnssPositionAccuracy other)
        {
            return HorizontalDilution.Equals(other.HorizontalDilution) && PositionalDilution.Equals(other.PositionalDilution) && VerticalDilution.Equals(other.VerticalDilution) && Equals(EstimatedVerticalError, other.EstimatedVerticalError) && Equals(EstimatedHorizontalError, other.EstimatedHorizontalError);
        }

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

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((GnssPositionAccuracy) obj);
        }

        /// <summary>
        /// Uses only the dilutions, a subset of what Equals compares, so equal instances hash
        /// equally.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = HorizontalDilution.GetHashCode();
                hashCode = (hashCode * 397) ^ PositionalDilution.GetHashCode();
                hashCode = (hashCode * 397) ^ VerticalDilution.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(GnssPositionAccuracy left, GnssPositionAccuracy right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(GnssPositionAccuracy left, GnssPositionAccuracy right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Calculates the <see cref="EstimatedHorizontalError"/> and <see cref="EstimatedVerticalError"/> properties, using the error source and sigma specified.
        /// </summary>
        /// <param name="settings">The error source settings to use.</param>
        /// <param name="sigma">The sigma (standard deviation) to use.</param>
        public void CalculateEstimatedErrors(GnssErrorSourceSettings settings, double sigma)
        {
            // Returns early only when both are present. If just one is present, both are
            // recomputed from the dilutions.
            if (EstimatedHorizontalError != null && EstimatedVerticalError != null)
            {
                // Unless these values are null, we already have then
                return;
            }

            // Clears the stored horizontal value directly. A horizontal error derived from both
            // components still shows afterwards.
            if (HorizontalDilution == null || VerticalDilution == null)
            {
                // We don't have the data we need
                _estimatedHorizontalError = null;
                EstimatedVerticalError = null;
            }
            else
            {
                // Example: UERE 5, sigma 2 and HDOP 1.5 give 15 m horizontally.
                EstimatedHorizontalError = settings.UERE * sigma * HorizontalDilution.Value;
                EstimatedVerticalError = settings.UERE * sigma * VerticalDilution.Value;
            }
        }

        /// <summary>
        /// Updates the dilution values from GSA information.
        /// </summary>
        /// <param name="gsa"></param>
        public void UpdateFromGsa(NmeaStringGsa gsa)
        {
            // Overwrites all three dilutions on every GSA. Estimates already computed from earlier
            // dilutions are not recomputed here.
            PositionalDilution = gsa.Pdop;
            HorizontalDilution = gsa.Hdop;
            VerticalDilution = gsa.Vdop;
        }

        /// <summary>
        /// Based on the specification of the EstimatedHorizontalError and EstimatedVerticalError properties,
        /// this method will can populate those properties from GBS information if available.
        /// </summary>
        public void UpdateFromGbs(NmeaStringGbs gbs)
        {
            // Notice that this method is changing the latitude, longitude and altitude components of EstimatedHorizontalError instead of EstimatedHorizontalError.
            // This is done to avoid a huge GBS message to wipe out a small RRE message that may otherwise have been received.
            LatitudeErrorEstimation = gbs.LatitudeErrorEstimation;
            LongitudeErrorEstimation = gbs.LongitudeErrorEstimation;

            // While the GBS message provides estimation of vertical error, it doesn't provide this information for healthy satellites.
            EstimatedVerticalError = gbs.AltitudeErrorEstimation;

            // These three are overwritten on every GBS, whatever their earlier values.
            PrnOfFailedSatellite = gbs.PrnOfFailedSatellite;
            ExcludedMeasurementErrorEstimate = gbs.MeasurementErrorEstimate;
            StandardDeviationOfPosition = gbs.StandardDeviationOfPosition;
        }

        public void UpdateFromRre(NmeaStringRre rre)
        {
            // Writes the stored horizontal value. The getter returns it only while a latitude or
            // longitude component is null.
            EstimatedHorizontalError = rre.HorizontalErrorEstimate;
            EstimatedVerticalError = rre.VerticalErrorEstimate;
        }

        public void UpdateFromGst(NmeaStringGst gst)
        {
            // According to https://gpsd.gitlab.io/gpsd/NMEA.html#_gst_pseudorange_noise_statistics, RRE error estimation is the
            // value that the NMEA spec specifically requires, but if none are available (not correct number of sats), then the
            // GST s an alternative value as it is also supplied in google location cloud.
            //
            // Because we could have existing errors available (GBS), then our new error (GST)  must
            // only be provided if the pre-existing ones are missing.
            if (LatitudeErrorEstimation == null)
            {
                // Fills the components only when both are absent. If just one is present, neither
                // is touched.
                if (LongitudeErrorEstimation == null)
                {
                    LatitudeErrorEstimation = gst.LatitudeErrorStandardDeviation;
                    LongitudeErrorEstimation = gst.LongitudeErrorStandardDeviation;
                }
            }
        }
    }
}
