using SQLite;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Defines a record trait that is a decimal number.
    /// </summary>
    [Table("DecimalTraitData")]
    public record OldDecimalTraitData : OldTraitData
    {
        /// <summary>
        /// Value field for the trait data.
        /// </summary>
        private double? _value;

        /// <summary>
        /// The value of the numeric field.
        /// </summary>
        public double? Value
        {
            // Stored as a double, so fractional values carry binary rounding; 0.1 is not held
            // exactly.
            get => _value;
            set => _value = value;
        }
    }
}
