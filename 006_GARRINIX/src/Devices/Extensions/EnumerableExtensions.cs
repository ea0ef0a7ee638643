/*
 * Runs an action on each item of any sequence in order; an exception from the action ends the
 * loop.
 */
using System;
using System.Collections.Generic;

namespace GARRINIX
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}
