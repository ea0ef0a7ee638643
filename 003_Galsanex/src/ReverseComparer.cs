/*
 * Comparer that sorts in descending order by negating the values' own CompareTo.
 */
using System.Collections.Generic;

namespace Galsanex
{
    internal class ReverseComparer<T> : IComparer<T> where T : System.IComparable<T>
    {
        public int Compare(T obj1, T obj2)
        {
            return -obj1.CompareTo(obj2);
        }
    }
}
