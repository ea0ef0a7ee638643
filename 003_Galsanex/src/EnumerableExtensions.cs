/*
 * Stand-alone LINQ-style helpers: defaults for an empty Max or Min, tuple-to-dictionary
 * conversion, fixed-size batching, a running-state projection, nullable first-match lookups, an
 * end-of-enumeration callback and a locked snapshot. No method shares state with another, and the
 * methods using yield run only as the caller enumerates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Galsanex
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Any and then Max each enumerate the source, so it is walked twice; an empty source
        /// returns defaultValue without calling Max.
        /// </summary>
        public static TMax MaxOrDefault<TSource, TMax>(this IEnumerable<TSource> enumerable, Func<TSource, TMax> selector,
                        TMax defaultValue)
        {
            return enumerable.Any() ? enumerable.Select(selector).Max() : defaultValue;
        }

        public static TMax MinOrDefault<TSource, TMax>(this IEnumerable<TSource> enumerable, Func<TSource, TMax> selector, 
                        TMax defaultValue)
        {
            return enumerable.Any() ? enumerable.Select(selector).Min() : defaultValue;
        }

        public static Dictionary<TKey, TValue> TupleToDictionary<TKey, TValue>(this IEnumerable<Tuple<TKey, TValue>> enumerable)
        {
            // ToDictionary throws on a duplicate or null Item1, so tuple keys must be unique and
            // non-null.
            return enumerable.ToDictionary(t => t.Item1, t => t.Item2);
        }

        public static Dictionary<TKey, TValue> TupleToDictionary<TKey, TValue, T1, T2>(
            this IEnumerable<Tuple<T1, T2>> enumerable, Func<T1, TKey> keySelector, Func<T2, TValue> valueSelector)
        {
            return enumerable.ToDictionary(t => keySelector(t.Item1), t => valueSelector(t.Item2));
        }

        /// <summary>
        /// Yields lists of count items plus a shorter remainder: 7 items with count 3 give 3, 3 and
        /// 1. An empty source yields nothing; a count of zero or less never matches, so every item
        /// lands in one final batch.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> enumerable, int count)
        {
            using var enumerator = enumerable.GetEnumerator();
            var batch = new List<T>();

            while (enumerator.MoveNext())
            {
                batch.Add(enumerator.Current);

                if (batch.Count == count)
                {
                    yield return batch;
                    // A new list is started after each yield, so a batch already handed out is not
                    // changed by later items.
                    batch = new List<T>();
                }
            }

            if (batch.Any())
            {
                yield return batch;
            }
        }

        public static void Enumerate<TIn>(this IEnumerable<TIn> enumerable, Action<IEnumerator<TIn>> action)
        {
            // The enumerator is disposed once action returns or throws, so action must not keep it
            // for later use.
            using var enumerator = enumerable.GetEnumerator();
            action(enumerator);
        }

        public static TOut Enumerate<TIn, TOut>(this IEnumerable<TIn> enumerable, Func<IEnumerator<TIn>, TOut> action)
        {
            using var enumerator = enumerable.GetEnumerator();
            return action(enumerator);
        }

        /// <summary>
        /// selector receives each item with the state from the previous step and returns the output
        /// plus the next state; with (x, s) =&gt; (x + s, x + s) and an initial 0, input 1, 2, 3
        /// yields 1, 3, 6.
        /// </summary>
        public static IEnumerable<TOut> Scan<TIn, TOut, TState>(this IEnumerable<TIn> enumerable, Func<TIn, TState, (TOut, TState)> selector,
                TState initialState = default)
        {
            var currentState = initialState;

            foreach (var item in enumerable)
            {
                var result = selector(item, currentState);
                currentState = result.Item2;
                yield return result.Item1;
            }
        }

        public static IEnumerable<T> CreateEnumerable<T>(params T[] values)
        {
            return values;
        }

        public static T? FirstOrNullable<T>(this IEnumerable<T> enumerable, Predicate<T> predicate) where T : struct
        {
            // Casting to T? makes FirstOrDefault return null, not default(T), when nothing
            // matches; every cast element holds a value, so v.Value can always be read.
            return enumerable.Cast<T?>().FirstOrDefault(v => predicate(v.Value));
        }

        public static T? FirstOrNullable<T>(this IEnumerable<T> enumerable) where T : struct
        {
            return enumerable.Cast<T?>().FirstOrDefault();
        }

        /// <summary>
        /// Maps a value that is there; null stays null.
        /// </summary>
        public static TResult MapToObject<T, TResult>(this T? value, Func<T, TResult> map) where T : struct where TResult : class
        {
            return value.HasValue ? map(value.Value) : null;
        }

        public static IEnumerable<T> Cleanup<T>(this IEnumerable<T> enumerable, Action cleanupAction)
        {
            foreach (var item in enumerable)
                yield return item;

            // Runs only after the caller enumerates to the end; disposing the enumeration early or
            // an exception from the source skips it.
            cleanupAction();
        }

        public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
        {
            foreach (var item in enumerable)
            {
                action(item);
            }
        }

        public static T[] LockShallowCopy<T>(this IEnumerable<T> enumerable, object lockObject)
        {
            // The lock guards the copy only against writers that also lock lockObject.
            lock(lockObject)
            {
                return enumerable.ToArray();
            }
        }
    }
}
