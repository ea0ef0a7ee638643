/*
 * An integer entry with a step size, metric and imperial units, and a range that clamps assigned
 * values.
 */
using System;
using DorneBex.Core.Units;

namespace GARRINIX.Devices.Configurations
{
    public class NumericConfigurationParameter : ConfigurationParameter
    {
        public int IncrementAmount { get; set; } = 1;
        public Unit MetricUnits { get; set; }
        public Unit ImperialUnits { get; set; }
        public int MaxValue { get; set; }
        public int MinValue { get; set; }

        private int _value;
        public int Value
        {
            get { return _value; }
            set
            {
                // The constructor leaves MinValue at 0, so until it is set, negative values clamp
                // to 0: setting -5 gives 0.
                if (value > MaxValue)
                    value = MaxValue;
                if (value < MinValue)
                    value = MinValue;
                _value = value;
            }
        }

        public NumericConfigurationParameter(int value = 0, string displayName = null, string description = null) : base(ConfigurationParameterType.NumericEntry)
        {
            DisplayName = displayName;
            Description = description;
            MaxValue = Int32.MaxValue;
            // The initial value is stored directly, skipping the clamp in Value.
            _value = value;
        }
    }
}
