using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Query;

namespace Galsanex.Storage.Model.Query
{
    /// <summary>
    /// A series of extension functions for <see cref="ITableQuery{T}"/>
    /// </summary>
    internal static class TableQueryExtensions
    {
        /// <summary>
        /// Returns a value indicated if there is any object returned from the query
        /// </summary>
        /// <typeparam name="T">The type the query is searching for</typeparam>
        /// <param name="query">The source query</param>
        /// <returns>True if the query will return any object, platform permitting</returns>
        public static ValueTask<bool> HasAny<T>(this ITableQuery<T> query) => query.Take(1).ToAsyncEnumerable().AnyAsync(CancellationToken.None);
    }
}
