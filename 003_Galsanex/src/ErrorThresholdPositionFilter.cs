using System;
using System.Reactive.Disposables;
using DorneBex.Core.Units;
using GARRINIX.Positioning;
using DorneBex.Gis.Units;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex
{
    /// <summary>
    /// Applies restrictive position filtering based on the user's
    /// configured location accuracy. This accuracy value is a tolerance
    /// around the estimated horizontal error of a position. The filter
    /// rejects positions that do not have an estimated horizontal error
    /// or do not meet accuracy requirements (positions at or below the
    /// user's desired threshold are accepted).
    /// </summary>
    /// <remarks>Uses the <see cref="IAppSettings.LocationAccuracy"/> setting, if
    /// position filtering is enforceable. If not, then position is never filtered.</remarks>
    public class ErrorThresholdPositionFilter : IGnssPositionFilter, IDisposable
    {
        /// <summary>
        /// Starts as not enforceable, so every position is accepted until the setting is first
        /// delivered.
        /// </summary>
        private LocationAccuracy _locationAccuracy = new(false, 0);
        private UnitSystem _unitSystem;
        private string _thresholdDisplayValue;
        private readonly IDisposable _subscription;

        public ErrorThresholdPositionFilter(IAppSettings appSettings)
        {
            var disposables = new CompositeDisposable();

            disposables.Add(appSettings.OnSettingChanged(x => x.LocationAccuracy, v =>
            {
                _locationAccuracy = v;
                // The threshold text is cached so that each rejection does not reformat it. It
                // uses the unit system current at this moment.
                _thresholdDisplayValue = v == null ? null : new GeoDistance(v.RadiusInMeters).ToString(_unitSystem);
            }));

            disposables.Add(appSettings.OnSettingChanged(x => x.UnitSystem, v =>
            {
                _unitSystem = v;
                // Reformats with the new units so the cached threshold matches the units of the
                // error text.
                _thresholdDisplayValue = _locationAccuracy == null ? null : new GeoDistance(_locationAccuracy.RadiusInMeters).ToString(_unitSystem);
            }));

            _subscription = disposables;
        }

        public void Dispose()
        {
            _subscription.Dispose();
        }

        public GnssPositionFilterResult Filter(GnssPosition position)
        {
            // A null or non-enforceable accuracy accepts everything, including a null position.
            if (_locationAccuracy?.IsEnforceable != true)
            {
                return GnssPositionFilterResult.Accepted;
            }

            if (position is null)
            {
                return GnssPositionFilterResult.Reject(
                    StringResources.PositionRejectedDueToNoPosition);
            }

            var estimatedHorizontalError = position.Accuracy?.EstimatedHorizontalError;

            if (!estimatedHorizontalError.HasValue)
            {
                return GnssPositionFilterResult.Reject(
                    StringResources.PositionRejectedDueToNoEhe);
            }

            // Strictly greater: an error equal to the radius is accepted.
            if (estimatedHorizontalError.Value > _locationAccuracy.RadiusInMeters)
            {
                var error = new GeoDistance(estimatedHorizontalError.Value);
                var message = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    StringResources.PositionRejectedDueToHorizontalErrorFormat,
                    error.ToString(_unitSystem), _thresholdDisplayValue);
                return GnssPositionFilterResult.Reject(message);
            }

            return GnssPositionFilterResult.Accepted;
        }
    }
}
