/*
 * A numeric entry for fractional values with metric and imperial units, where assigned values are
 * clamped to a range.
 */
using System;
using DorneBex.Core.Units;

namespace GARRINIX.Devices.Configurations
{
    public class DecimalConfigurationParameter : ConfigurationParameter
    {
        public Unit MetricUnits { get; set; }
        public Unit ImperialUnits { get; set; }
        public double MaxValue { get; set; }
        public double MinValue { get; set; }

        private double _value;
        public double Value
        {
            get { return _value; }
            set
            {
                // The maximum is checked first, so if MinValue exceeds MaxValue the minimum wins.
                // For example, with Min 10 and Max 5, setting 7 gives 5 and then 10.
                if (value > MaxValue)
                    value = MaxValue;
                if (value < MinValue)
                    value = MinValue;
                _value = value;
            }
        }

        public DecimalConfigurationParameter(double value = 0, string displayName = null, string description = null) : base(ConfigurationParameterType.NumericEntry)
        {
            DisplayName = displayName;
            Description = description;
            // The full double range means nothing is clamped until the bounds are set. The initial
            // value bypasses the setter and is stored unclamped.
            MinValue = Double.MinValue;
            MaxValue = Double.MaxValue;
            _value = value;
        }
    }
}
