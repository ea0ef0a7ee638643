/*
 * Rewrites a trait filter tree before it is queried. Date values in seconds are scaled to
 * milliseconds, trait and record type ids are normalized, and the same steps are applied to every
 * nested filter.
 */
using System;
using System.Linq;
using Galsanex.Storage.Model.Query;

namespace Galsanex.Storage.Migration
{
    public static class IdExtensions
    {
        /// <summary>
        /// Removes non-client-usable characters from the id.
        /// </summary>
        /// <param name="id">The ID to normalize.</param>
        /// <returns>The normalized ID.</returns>
        public static string NormalizeId(this string id) => UtilityExtensions.NormalizeId(id);

        public static TraitFilter AdjustIds(this TraitFilter arg)
        {
            if (arg.TraitDataType == Model.DataType.Date && arg.Value != null)
            {
                // If the value cannot be converted to a double, the exception is swallowed and the
                // value is kept as it was.
                try
                {
                    double dateValue = Convert.ToDouble(arg.Value);
                    // Values below 9,999,999,999 are treated as seconds. For example, 1700000000
                    // becomes 1700000000000, while larger values pass through unchanged.
                    if (dateValue < 9.999999999e9) // 9999999999
                    {
                        dateValue = dateValue * 1000;
                        // The `with` expression builds a copy, so the caller's filter is never
                        // changed.
                        arg = arg with { Value = (long)dateValue };
                    }
                    
                }
                catch (Exception)
                {
                    
                }
            }

            // A null or empty NestedFilters list skips the recursion.
            if (arg.NestedFilters?.Count > 0)
            {
                arg = arg with { NestedFilters = arg.NestedFilters.Select(f => AdjustIds(f)).ToArray() };
            }
            return arg with { TraitId = arg.TraitId.NormalizeId(), RecordTypeId = arg.RecordTypeId.NormalizeId() };
        }
    }
}
