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
        /// Items this comparer finds equal are then ordered by the given value, ascending (natural
        /// order for text).
        /// </summary>
        public CustomSortExpressionComparer<T> ThenByAscending<TComparable>(Func<T, TComparable> expression)
            => ThenBy(Ascending(expression, new Galsanex.NaturalSortExpressionComparer<TComparable>()));

        /// <summary>
        /// Items this comparer finds equal are then ordered by the given value, descending (natural
        /// order for text).
        /// </summary>
        public CustomSortExpressionComparer<T> ThenByDescending<TComparable>(Func<T, TComparable> expression)
            => ThenBy(Descending(expression, new Galsanex.NaturalSortExpressionComparer<TComparable>()));

        private CustomSortExpressionComparer<T> ThenBy(IComparer<T> next)
            => new CustomSortExpressionComparer<T>((x, y) =>
            {
                var result = Compare(x, y);
                return result != 0 ? result : next.Compare(x, y);
            });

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
