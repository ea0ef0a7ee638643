using SQLite;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Defines a record trait that is a boolean.
    /// </summary>
    [Table("BoolTraitData")]
    public record OldBoolTraitData : OldTraitData
    {
        /// <summary>
        /// Value field for the trait data.
        /// </summary>
        private bool? _value;

        /// <summary>
        /// The value of the boolean field.
        /// </summary>
        public bool? Value
        {
            // Null when the column holds no value, which is kept distinct from false.
            get => _value;
            set => _value = value;
        }
    }
}
