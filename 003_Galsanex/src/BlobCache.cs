/*
 * Implements an ObjectCache over a SQLite file whose single items table holds one row per key with
 * a byte buffer and an expiration in ticks. Subclasses supply the Transform pair that turns cached
 * values into rows and back, so every read and write goes through them. The constructor opens or
 * creates the database and deletes expired rows once. Named regions, enumeration and change
 * monitors are rejected with NotSupportedException. Most database errors are swallowed and
 * reported as null, false or zero. The static LastCacheRequest is stamped with local time on reads
 * and is shared by all instances.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using SQLite;


namespace Galsanex;

/// <summary>
/// Provides the base implementation of an entirely in-memory cache based on the SQLite database format.
/// </summary>
/// <remarks>
/// This cache supports a profoundly restricted subset the API and is intended solely for caching Open Street Maps tiles.
/// </remarks>
public abstract class BlobCache : ObjectCache, IDisposable
{
	#region Nested Types

	/// <summary>
	/// A cache item transformed into a blob by a <see cref="BlobCache"/>
	/// </summary>
	[Table("items")]
	public class BlobCacheItem
	{
		[Column("buffer")]
		public byte[]? Buffer { get; set; }

		/// <summary>
		/// Clean deletes rows whose value is below DateTimeOffset.UtcNow.Ticks, so this is read as
		/// UTC ticks.
		/// </summary>
		[Column("expiration")]
		public long Expiration { get; set; }

		/// <summary>
		/// Key is the primary key, so InsertOrReplace overwrites any row already stored under the
		/// same key.
		/// </summary>
		[Column("key"), PrimaryKey]
		public string? Key { get; set; }
	}

	#endregion Nested Types

	#region Fields

	private readonly SQLiteConnection _connection;

	#endregion Fields

	#region Initialize

	protected BlobCache(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			throw new ArgumentException("The parameter path must not be null or empty.");
		}

		// A path without an extension is treated as a folder: "C:\cache" becomes
		// "C:\cache\TileCache.sqlite", while "C:\cache.d" would be opened as the file itself.
		if (string.IsNullOrEmpty(Path.GetExtension(path)))
		{
			path = Path.Combine(path, "TileCache.sqlite");
		}

		_connection = Open(Path.GetFullPath(path));

		// Expired rows are removed only here and when Clean is called; reads do not check
		// expiration.
		Clean();
	}

	#endregion Initialize

	protected abstract BlobCacheItem? Transform(object? value);

	protected abstract object? Transform(BlobCacheItem blobCacheItem);

	#region Properties

	public override DefaultCacheCapabilities DefaultCacheCapabilities =>
		DefaultCacheCapabilities.AbsoluteExpirations | DefaultCacheCapabilities.SlidingExpirations;

	public override object? this[string key]
	{
		get => Get(key);
		// Passing a null policy works because Set never reads its policy; expiration comes from
		// the item built by Transform.
		set => Set(key, value, null!);
	}

	public static DateTime LastCacheRequest { get; protected set; }

	public override string Name => string.Empty; // it is important to return string.Empty because when the string is null, the InMemory provider will throw a NullReferenceException.

	#endregion Properties

	public void Dispose()
	{
		_connection.Dispose();
	}

	private static SQLiteConnection Open(string path)
	{
		var connection = new SQLiteConnection(path, SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex | SQLiteOpenFlags.ReadWrite, true);
		// The table is created only if it does not already exist, so rows from earlier runs are
		// kept.
		_ = connection.CreateTable<BlobCacheItem>();
		return connection;
	}

	#region Implementation of ObjectCache

	/// <summary>
	/// The previous value is read before Set, so this returns the old value or null, but the new
	/// value is always stored.
	/// </summary>
	public override object? AddOrGetExisting(string key, object? value, CacheItemPolicy policy, string? regionName = null)
	{
		var existing = Get(key, regionName);
		Set(key, value, policy);

		return existing;
	}

	public override object? AddOrGetExisting(string key, object? value, DateTimeOffset absoluteExpiration, string? regionName = null)
	{
		return AddOrGetExisting(key, value, new CacheItemPolicy { AbsoluteExpiration = absoluteExpiration }, regionName);
	}

	public override CacheItem AddOrGetExisting(CacheItem item, CacheItemPolicy policy)
	{
		var existingItem = GetCacheItem(item.Key, item.RegionName);
		Set(item, policy);

		// Null when the key had no stored value.
		return existingItem!;
	}

	public void Clean()
	{
		_ = _connection.Table<BlobCacheItem>().Delete(i => i.Expiration < DateTimeOffset.UtcNow.Ticks);
	}

	public override bool Contains(string key, string? regionName = null)
	{
		if (regionName is not null)
		{
			throw new NotSupportedException("SQLiteCache does not support named regions.");
		}

		if (key == null)
		{
			throw new ArgumentNullException("The parameter key must not be null.");
		}

		try
		{
			// Any exception from the lookup, including a missing row, falls through to return
			// false.
			return _connection.Get<BlobCacheItem>(key) is not null;
		}
		catch (Exception)
		{
		}

		return false;
	}

	public override CacheEntryChangeMonitor CreateCacheEntryChangeMonitor(IEnumerable<string> keys, string? regionName = null)
	{
		throw new NotSupportedException("SQLiteCache does not support the ability to create change monitors.");
	}

	public override object? Get(string key, string? regionName = null)
	{
		if (regionName is not null)
		{
			throw new NotSupportedException("SQLiteCache does not support named regions.");
		}

		if (key == null)
		{
			throw new ArgumentNullException("The parameter key must not be null.");
		}

		try
		{
			LastCacheRequest = DateTime.Now;

			var blobCacheItem = GetBlobItem(key);
			return TryTransform(blobCacheItem);
		}
		catch (Exception)
		{
		}

		return null;
	}

	public override CacheItem? GetCacheItem(string key, string? regionName = null)
	{
		var value = Get(key, regionName);
		if (value is null)
		{
			return null;
		}

		return new CacheItem(key, value);
	}

	public override long GetCount(string? regionName = null)
	{
		if (regionName is not null)
		{
			throw new NotSupportedException("SQLiteCache does not support named regions.");
		}

		try
		{
			// The count includes expired rows that Clean has not yet deleted.
			return _connection.ExecuteScalar<long>("select count(*) from items");
		}
		catch (Exception)
		{
		}

		return 0;
	}

	public override IDictionary<string, object?> GetValues(IEnumerable<string> keys, string? regionName = null)
	{
		// ToDictionary throws on duplicate keys, and missing keys map to null.
		return keys.ToDictionary(key => key, key => Get(key, regionName));
	}

	public override object? Remove(string key, string? regionName = null)
	{
		// The row is deleted only when Get returned a value; rows that cannot be read or
		// transformed are left in place.
		var value = Get(key, regionName);

		if (value is not null)
		{
			try
			{
				_ = _connection.Delete<BlobCacheItem>(key);
			}
			catch (Exception)
			{
			}
		}

		return value;
	}

	public override void Set(string key, object? value, CacheItemPolicy policy, string? regionName = null)
	{
		if (regionName is not null)
		{
			throw new NotSupportedException("SQLiteCache does not support named regions.");
		}

		if (key == null)
		{
			throw new ArgumentNullException("The parameter key must not be null.");
		}

		// Transform must produce a row; a null row is rejected with an exception rather than
		// stored.
		var newValue = Transform(value);
		if (newValue == null)
		{
			throw new ArgumentException("The value was not converted to a blob cache item");
		}

		_ = InsertOrReplace(key, newValue);
	}

	protected bool InsertOrReplace(string key, BlobCacheItem cacheValue)
	{
		try
		{
			// The key argument always overrides any key already set on the row.
			cacheValue.Key = key;

			var rows = _connection.InsertOrReplace(cacheValue);
			// True when SQLite reports at least one affected row; database errors yield false.
			return rows > 0;
		}
		catch (Exception)
		{
		}

		return false;
	}

	public override void Set(string key, object? value, DateTimeOffset absoluteExpiration, string? regionName = null)
	{
		Set(key, value, new CacheItemPolicy { AbsoluteExpiration = absoluteExpiration }, regionName);
	}

	public override void Set(CacheItem item, CacheItemPolicy policy)
	{
		Set(item.Key, item.Value, policy, item.RegionName);
	}

	#endregion Implementation of ObjectCache

	protected override IEnumerator<KeyValuePair<string, object>> GetEnumerator()
	{
		throw new NotSupportedException("SQLiteCache does not support the ability to enumerate items.");
	}

	protected BlobCacheItem? GetBlobItem(string key)
	{
		if (key == null)
		{
			throw new ArgumentNullException("The parameter key must not be null.");
		}

		try
		{
			LastCacheRequest = DateTime.Now;
			return _connection.Table<BlobCacheItem>().FirstOrDefault(i => i.Key == key);
		}
		catch (Exception)
		{
		}

		return null;
	}

	public async Task<BlobCacheItem?> GetBlobItemAsync(string key)
	{
		if (key == null)
		{
			throw new ArgumentNullException("The parameter key must not be null.");
		}

		try
		{
			LastCacheRequest = DateTime.Now;
			// The blocking query runs on the thread pool; GetBlobItem already turns errors into
			// null.
			return await Task.Run(() => GetBlobItem(key));
		}
		catch (Exception)
		{
		}

		return null;
	}

	#region Helpers

	private BlobCacheItem? TryTransform(object? value)
	{
		return value is null ? null : Transform(value);
	}

	protected object? TryTransform(BlobCacheItem? blobCacheItem)
	{
		return blobCacheItem is null ? null : Transform(blobCacheItem);
	}

	#endregion Helpers
}
