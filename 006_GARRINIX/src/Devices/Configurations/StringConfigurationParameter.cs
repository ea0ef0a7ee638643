using System;
using DorneBex.Core.Units;

namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    /// Holds a text value that may be bound to an imperial or metric unit. A unit-aware validator
    /// takes precedence over a plain one.
    /// </summary>
    public class StringConfigurationParameter : ConfigurationParameter
    {
        private readonly Func<string, UnitSystem, bool> _unitValidator;
        protected Func<string, bool> _validator;

        /// <summary>
        /// This chains with no unit validator and then stores the plain one, so only the plain
        /// validator is ever set here.
        /// </summary>
        public StringConfigurationParameter(string displayName, Func<string, bool> validator = null,
            bool disableAutocorrection = false) : this(displayName, null, Unit.None, Unit.None, null, disableAutocorrection)
        {
            _validator = validator;
        }

        public StringConfigurationParameter(string displayName, Func<string, UnitSystem, bool> validator,
            Unit imperialUnit, Unit metricUnit, string stringFormat = null, bool disableAutocorrection = false,
            ConfigurationParameterType configurationParameterType = ConfigurationParameterType.StringEntry) : base(configurationParameterType)
        {
            _unitValidator = validator;
            ImperialUnit = imperialUnit;
            MetricUnit = metricUnit;
            StringFormat = stringFormat;
            DisplayName = displayName;
            DisableAutocorrection = disableAutocorrection;
        }

        /// <summary>   Gets the imperial unit.</summary>
        ///
        /// <value>
        /// The imperial unit.
        /// </value>
        public Unit ImperialUnit { get; }

        /// <summary>   Gets the metric unit.</summary>
        ///
        /// <value>
        /// The metric unit.
        /// </value>
        public Unit MetricUnit { get; }

        /// <summary>   Gets the units.</summary>
        ///
        /// <value>
        /// The units.
        /// </value>
        public UnitSystem? Units { get; set; }

        /// <summary>   Gets or sets the string format.</summary>
        ///
        /// <value>
        /// The string format.
        /// </value>
        public string StringFormat { get; set; }

        public InputScope InputScope { get; set; }

        /// <summary>   Gets or sets the value.</summary>
        ///
        /// <value>
        /// The value.
        /// </value>
        public string Value { get; set; }

        /// <summary>   Validates the given set of input.</summary>
        ///
        /// <param name="value">    The value.</param>
        /// <param name="units">    (Optional) The units.</param>
        ///
        /// <returns>   True if it succeeds, false if it fails.</returns>
        public bool Validate(string value, UnitSystem units = UnitSystem.Metric)
        {
            // Validation also records the unit system, and SetValue depends on it. Validate()
            // passes the default, so it resets Units to Meter.
            Units = units;
            if (_unitValidator != null)
            {
                return _unitValidator(value, units);
            }

            if (_validator != null)
            {
                return _validator(value);
            }

            // With no validator, any non-null string passes, including an empty one.
            return value != null;
        }

        public override bool Validate()
        {
            return Validate(Value);
        }

        public bool DisableAutocorrection { get; protected set; }

        public event EventHandler RelatedParameterChanged;


        internal virtual void RaiseRelatedParameterChanged()
        {
            RelatedParameterChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetValue(UnitValue unitValue)
        {
            Unit targetUnit;
            // If Units is still null because Validate was never called, this throws
            // ArgumentOutOfRangeException.
            switch (Units)
            {
                case UnitSystem.Imperial:
                    targetUnit = ImperialUnit;
                    break;
                case UnitSystem.Metric:
                    targetUnit = MetricUnit;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            UnitValue converted = unitValue;
            // A null or None target unit means no conversion: the value keeps its own unit.
            if (targetUnit != null && targetUnit != Unit.None)
            {
                converted = unitValue.ConvertTo(targetUnit);
            }

            // A format string formats the double value. With neither a format nor a value, Value
            // is left unchanged.
            if (StringFormat != null)
            {
                Value = converted.ToDouble().ToString(StringFormat);
            }
            else if(converted.Value != null)
            {
                Value = converted.Value.ToString();
            }
        }
    }
}
