/*
 * Runs an async body over every item with a bounded number of concurrent workers, each pulling
 * items from a shared partitioner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Mvvm.Core
{
    public static class EnumerableExtensions
    {
        public static Task ForEachAsync<T>(
            this IEnumerable<T> source,
            int degreeOfParallelism,
            Func<T, Task> body)
        {
            // GetPartitions(n) gives n enumerators over one source; each runs on its own Task.Run
            // and awaits items one at a time, so at most n bodies are in flight and the task
            // faults if any body throws.
            return Task.WhenAll(
            from partition in System.Collections.Concurrent.Partitioner.Create(source).GetPartitions(degreeOfParallelism)
            select Task.Run(async delegate
            {
                using (partition)
                    while (partition.MoveNext())
                        await body(partition.Current).ConfigureAwait(false);
            }));
        }

        /// <summary>
        /// Defaults to twice the core count, so eight cores give sixteen workers.
        /// </summary>
        public static Task ForEachAsync<T>(this IEnumerable<T> source, Func<T, Task> body)
            => ForEachAsync(source, Environment.ProcessorCount * 2, body);
    }
}
