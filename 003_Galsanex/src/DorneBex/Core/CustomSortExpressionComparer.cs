using System;
using System.Collections.Generic;

namespace DorneBex.Core
{
    /// <summary>
    /// Sorts items by a value taken from each, compared with a given comparer.
    /// </summary>
    public class CustomSortExpressionComparer<T> : IComparer<T>
    {
        private readonly Func<T, T, int> _comparison;

        private CustomSortExpressionComparer(Func<T, T, int> comparison)
        {
            _comparison = comparison;
        }

        public static CustomSortExpressionComparer<T> Ascending<TComparable>(Func<T, TComparable> expression, IComparer<TComparable> comparer)
            => new CustomSortExpressionComparer<T>((x, y) => comparer.Compare(expression(x), expression(y)));

        public static CustomSortExpressionComparer<T> Descending<TComparable>(Func<T, TComparable> expression, IComparer<TComparable> comparer)
            => new CustomSortExpressionComparer<T>((x, y) => comparer.Compare(expression(y), expression(x)));

        /// <summary>
        /// Null items sort first.
        /// </summary>
        public int Compare(T x, T y)
        {
            if (x == null && y == null)
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;
            return _comparison(x, y);
        }
    }
}
