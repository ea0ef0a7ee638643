using System;
using System.Collections.Generic;

namespace Galsanex
{
    /// <summary>
    /// Comparers made from an equality function.
    /// </summary>
    public static class EqualityComparer
    {
        /// <summary>
        /// Items are equal when <paramref name="equals"/> says so. Every item has the same hash
        /// code, so hashing users such as Distinct rely on <paramref name="equals"/> alone.
        /// </summary>
        public static IEqualityComparer<T> Create<T>(Func<T, T, bool> equals) =>
            EqualityComparer<T>.Create((a, b) => equals(a, b), _ => 0);
    }
}
