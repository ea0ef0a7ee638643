/*
 * Edits the receiver's static hold settings, a speed threshold and a distance. The receiver stores
 * the threshold as a byte in cm/s. Refresh converts it to km/h for the string parameter, and Save
 * converts the entered value back from mph or km/h depending on the parameter's unit system. The
 * distance is a numeric parameter limited to 1 to 200 and sent as a ushort. Refresh casts the
 * receiver to UbloxReceiver, while Save only sends a command through the interface.
 */
using System;
using System.Threading.Tasks;
using DorneBex.Core.Units;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
    public class StaticHoldThresholdConfiguration : ReceiverConfiguration
    {
        public StaticHoldThresholdConfiguration() : base(UbloxConfigurationKeys.StaticHoldThreshold)
        {
            DisplayName = Resources.StaticHold;
            StaticHoldThresholdParameter = new StringConfigurationParameter(Resources.StaticHoldThreshold, ValidateStaticHoldThreshold, Unit.MilesPerHour, Unit.KilometersPerHour, Resources.NumberFormatOptional1Decimal, false, ConfigurationParameterType.StringEntry)
            {
                Description = Resources.StaticHoldThresholdDescription
            };
            StaticHoldDistanceParameter = new NumericConfigurationParameter(0, Resources.StaticHoldDistance,null)
            {
                Description = Resources.StaticHoldDistanceDescription,
                ImperialUnits = Unit.Yard,
                MetricUnits = Unit.Meter,
                MinValue = 1,
                MaxValue = 200
            };
            Parameters.Add(StaticHoldThresholdParameter);
            Parameters.Add(StaticHoldDistanceParameter);
        }

        public NumericConfigurationParameter StaticHoldDistanceParameter { get; }
        public StringConfigurationParameter StaticHoldThresholdParameter { get; }

        /// <summary>
        /// Validator given to the threshold parameter. The upper limits keep the value within one
        /// byte of cm/s: 9.18 km/h divided by 0.036 is 255, and 5.7 mph times 44.704 is about
        /// 254.8, which rounds to 255 in Save. Negative values fail.
        /// </summary>
        private bool ValidateStaticHoldThreshold(string displayValue, UnitSystem unitSystem)
        {
            if (!IsValidDouble(displayValue))
            {
                return false;
            }
            var threshold = double.Parse(displayValue);

            switch (unitSystem)
            {
                case UnitSystem.Imperial:
                    if (threshold > 5.7 || threshold < 0)
                    {
                        return false;
                    }
                    break;
                case UnitSystem.Metric:
                    if (threshold > 9.18 || threshold < 0)
                    {
                        return false;
                    }
                    break;
                default:
                    // Unit systems other than Imperial and Metric throw rather than returning
                    // false.
                    throw new ArgumentOutOfRangeException(nameof(unitSystem), unitSystem, null);
            }
            return true;
        }

        private bool IsValidDouble(string arg)
        {
            // Null, empty and blank strings fail before parsing, so double.Parse in the caller
            // only sees text that TryParse accepted.
            if (string.IsNullOrWhiteSpace(arg))
            {
                return false;
            }
            if (!double.TryParse(arg, out _))
            {
                return false;
            }
            return true;
        }

        public override async Task Refresh(IGnssReceiver receiver)
        {
            var ubloxReceiver = (UbloxReceiver)receiver;
            PollNavigationEngineSettingsCommand command = await ubloxReceiver.RetrieveEngineSettings().ConfigureAwait(false);
            if (command.StaticHoldThreshold == null || command.StaticHoldDistance == null)
            {
                throw new Commands.ReceiverCommandFailedException(string.Format(Resources.FailedToRefreshFormat, DisplayName), command);
            }

            byte staticHoldThreshold = command.StaticHoldThreshold.Value;
            // 1 cm/s is 0.036 km/h, so a stored 100 becomes 3.6 km/h.
            var displayThreshold = staticHoldThreshold * 0.036;
            StaticHoldThresholdParameter.SetValue(new UnitValue(displayThreshold, Unit.KilometersPerHour));
            StaticHoldDistanceParameter.Value = command.StaticHoldDistance.Value;
        }

        public override async Task Save(IGnssReceiver receiver)
        {
            var thresholdNum = Convert.ToDouble(StaticHoldThresholdParameter.Value);
            double distance = Convert.ToDouble(StaticHoldDistanceParameter.Value);
            byte saved;
            // Imperial input is in mph, and 1 mph is 44.704 cm/s, so 2 mph becomes 89. Any other
            // unit system is treated as km/h, so 3.6 becomes 100. Convert.ToByte rounds to the
            // nearest integer and throws OverflowException when the result falls outside 0 to 255.
            switch (StaticHoldThresholdParameter.Units)
            {
                case UnitSystem.Imperial:
                    saved = Convert.ToByte(thresholdNum * 44.704);
                    break;
                default:
                    saved = Convert.ToByte(thresholdNum / 0.036);
                    break;
            }
            ushort savedDistance = Convert.ToUInt16(distance);
            receiver.Logger.InfoFormatted("Updating static hold threshold: {0} cm/s distance: {1} m", saved, savedDistance);
            // Only the threshold and distance are set; the first three arguments are passed as
            // null.
            var update = new NavigationEngineSettingsCommand(null, null, null, saved, savedDistance);
            await receiver.SendCommandWithSilentFailure(update)
                .ConfigureAwait(false);
        }
    }
}
