/*
 * Stores map tile image bytes in a SQLite table through sqlite-net, behind the IDistributedCache
 * interface. One async connection is opened lazily on first use. Opening it creates the table and,
 * for a database file that already existed, deletes rows whose expiration has passed; every get,
 * set and remove then awaits that same connection. Writes compute an expiration tick count from
 * the entry options, raising short absolute expirations to four and a half hours from now, and are
 * skipped for some keys while a quota flag is set. The synchronous members block on the async
 * ones, moving to the thread pool first when called on the main thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using SQLite;
using BlobCacheItem = Galsanex.BlobCache.BlobCacheItem;

namespace Galsanex.Wpf;

public class TileImageCache : IDistributedCache, IAsyncDisposable
{
    #region Constructors

    /// <summary>
    /// Thread-safe Lazy, so the factory runs at most once even under concurrent first calls. Every
    /// operation awaits the same cached task, so opening, table creation and cleanup happen once
    /// per instance.
    /// </summary>
    private readonly Lazy<Task<SQLiteAsyncConnection>> _connection;

    /// <summary>
    /// Initializes a new instance of the see <see cref="TileImageCache"/> class, using the specified database path.
    /// </summary>
    /// <param name="path"></param>
    public TileImageCache(string path)
    {
        Path = path;
        _connection = new Lazy<Task<SQLiteAsyncConnection>>(() => CreateConnection(Path), true);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the database path.
    /// </summary>
    public string Path { get; }

    #endregion

    #region Implementation

    /// <summary>
    /// Closes the database connection.
    /// </summary>
    /// <returns></returns>
    public async ValueTask DisposeAsync()
    {
        // If no operation ever touched the connection, nothing was opened, so disposing does not
        // create a connection just to close it.
        if (!_connection.IsValueCreated) return;
        var connection = await _connection.Value;
        await connection.CloseAsync();
    }

    #endregion

    #region IDistributedCache

    /// <summary>
    /// Gets the cached value.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public async Task<byte[]?> GetAsync(string key, CancellationToken token = default)
    {
        if (key is null) throw new ArgumentNullException($"The parameter {nameof(key)} must not be null.");

        try
        {
            var connection = await _connection.Value;
            // A missing row yields null. Rows are returned without checking Expiration, so stale
            // entries stay readable until the cleanup that runs when the connection is opened.
            var result = await connection.Table<BlobCacheItem>().FirstOrDefaultAsync(i => i.Key == key);

            return result?.Buffer;
        }
        catch (Exception ex)
        {
            // Any database failure is logged and turned into a cache miss rather than thrown.
            App.Logger.LogWarning("SQLiteCache.Get(\"{0}\"): {1}", key, ex.Message);
        }

        return default;
    }

    public byte[]? Get(string key)
    {
        // On the main thread the call moves to the thread pool before blocking, so the awaits
        // inside GetAsync don't need to resume on the blocked thread. Elsewhere it blocks
        // directly.
        return App.Application.IsMainThread ?
            Task.Run(() => GetAsync(key)).Result :
            GetAsync(key).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Sets the cache entry.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="value"></param>
    /// <param name="options"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public async Task SetAsync(string key, byte[] value, DistributedCacheEntryOptions options, CancellationToken token = default)
    {
        var referenceTimeForAbsoluteExpiration = DateTime.Now;
        // Fallback expiration, a fixed tick offset added to the current local time. It is kept
        // when the options give no absolute time and no relative time above four hours.
        long absoluteExpiration = referenceTimeForAbsoluteExpiration.Ticks + 6912000000000;
        var cacheFourAndHalfHours = DateTime.Now.AddHours(4.5);

        // Calculate absolute expiration
        if (options.AbsoluteExpiration.HasValue)
        {
            // Absolute times earlier than 4.5 hours ahead are raised. A request for one hour from
            // now stores now plus 4.5 hours, while one for two days keeps its own ticks.
            absoluteExpiration = options.AbsoluteExpiration > cacheFourAndHalfHours
                ? options.AbsoluteExpiration.Value.Ticks
                : cacheFourAndHalfHours.Ticks;
        }
        else if (options.AbsoluteExpirationRelativeToNow?.TotalHours > 4)
        {
            // A relative expiration above four hours gets an extra day: 6 hours becomes now plus 1
            // day plus 6 hours, 30 hours ahead. Relative values of four hours or less keep the
            // fallback.
            var absoluteExpirationToCheck = DateTime.Now.AddDays(1) + options.AbsoluteExpirationRelativeToNow.Value;
            if (absoluteExpirationToCheck > cacheFourAndHalfHours)
            {
                absoluteExpiration = absoluteExpirationToCheck.Ticks;
            }
        }

        // if we are caching Google tiles and our quota has been exceeded, skip cache
        if (key.ContainsIgnoreCase("google") && MapTileHttpRequestHandler.QuotaExceeded)
        {
            // While MapTileHttpRequestHandler.QuotaExceeded is set, entries whose key contains
            // this text are not written at all, and the call still completes normally.
            App.Logger.LogTrace("Skipping cache {0}", key);
        }
        else
        {
            await InsertOrReplace(key, new BlobCacheItem { Buffer = value, Expiration = absoluteExpiration, Key = key });
        }
    }

    public void Set(string key, byte[] value, DistributedCacheEntryOptions options)
    {
        if (App.Application.IsMainThread)
        {
            // Same thread handling as Get. Wait wraps failures in AggregateException, whereas
            // GetResult on the other path rethrows them directly.
            Task.Run(() => SetAsync(key, value, options)).Wait();
        }
        else
        {
            SetAsync(key, value, options).ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Sliding expiration isn't tracked, so refreshing leaves the stored expiration unchanged.
    /// </summary>
    public void Refresh(string key) { /* not needed */ }

    public Task RefreshAsync(string key, CancellationToken token = default) => Task.CompletedTask; /* not needed */

    /// <summary>
    /// Removes the cache entry.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public async Task RemoveAsync(string key, CancellationToken token = default)
    {
        try
        {
            var connection = await _connection.Value;
            // sqlite-net deletes by primary key here. Failures are logged and not rethrown.
            await connection.DeleteAsync<BlobCacheItem>(key);
        }
        catch (Exception ex)
        {
            App.Logger.LogWarning("SQLiteCache.Remove(\"{0}\"): {1}", key, ex.Message);
        }
    }

    public void Remove(string key)
    {
        if (App.Application.IsMainThread)
        {
            Task.Run(() => RemoveAsync(key)).GetAwaiter().GetResult();
        }
        else
        {
            RemoveAsync(key).ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }

    #endregion

    #region Methods

    protected async Task<bool> InsertOrReplace(string key, BlobCacheItem cacheValue)
    {
        try
        {
            // The key argument overwrites whatever Key the item carries, so the row is always
            // stored under the cache key.
            cacheValue.Key = key;

            var connection = await _connection.Value;
            // INSERT OR REPLACE overwrites an existing row with the same key, so a repeated set
            // replaces the earlier bytes and expiration.
            var rows = await connection.InsertOrReplaceAsync(cacheValue);

            return rows > 0;
        }
        catch (Exception)
        {
        }

        // Any exception is swallowed and reported only as false, and SetAsync ignores this result.
        return false;
    }

    private static async Task<SQLiteAsyncConnection> CreateConnection(string path)
    {
        // does it exist yet?
        var preexists = File.Exists(path);

        // use these flags to prevent multi-threaded access madness
        const SQLiteOpenFlags Flags = SQLiteOpenFlags.FullMutex | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create;

        // FullMutex makes SQLite serialize calls on the one shared connection. The last argument
        // tells sqlite-net to store DateTime values as ticks.
        var connection = new SQLiteAsyncConnection(path, Flags, true);

        // create the blob items table
        await connection.CreateTableAsync<BlobCacheItem>();

        // remove expired items
        if (preexists)
        {
            // A newly created file has no rows, so cleanup runs only for a database that existed
            // before opening.
            await Clean(connection);
        }

        return connection;
    }

    /// <summary>
    /// Deletes every row whose Expiration tick count is below the current UTC ticks. It is public
    /// and static, so it can be run on any connection, not only this cache's.
    /// </summary>
    public static async Task Clean(SQLiteAsyncConnection connection)
    {
        // remove expired items
        await connection.Table<BlobCacheItem>().DeleteAsync(i => i.Expiration < DateTime.UtcNow.Ticks);
    }


    #endregion
}
