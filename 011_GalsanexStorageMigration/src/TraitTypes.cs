using Galsanex.Models;

namespace Galsanex.Shared
{
    /// <summary>
    /// Value types (Trait.ValueType numbers) that old traits carried over unchanged.
    /// </summary>
    public static class TraitTypes
    {
        /// <summary>
        /// A subsection: the trait links the record to one record of a sub form.
        /// </summary>
        public const int Form = TraitValueType.RecordArray;
    }
}
