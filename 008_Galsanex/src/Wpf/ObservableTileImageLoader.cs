using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using MapControl;
using Microsoft.Extensions.Logging;

namespace Galsanex.Wpf;

public class ObservableTileImageLoader : ITileImageLoader
{
    readonly Func<IEnumerable<Tile>, Task<IEnumerable<Tile>>>? _previewLoad;
    readonly TileImageLoader _imageLoader;
    readonly FieldInfo? _taskCountField;
    readonly ConcurrentStack<Tile>? _tileQueue;

    /// <summary>
    /// previewLoad, when given, may replace or filter the tile set before loading.
    /// </summary>
    public ObservableTileImageLoader(Func<IEnumerable<Tile>, Task<IEnumerable<Tile>>>? previewLoad = null)
    {
        _previewLoad = previewLoad;
        _imageLoader = new TileImageLoader();

        // Get the internal fields "taskCount" and "tileQueue" used to test availability of available tiles
        try
        {
            // Reflection reads private members of TileImageLoader. If a lookup finds nothing, the
            // matching queue or count check in IsLoading is simply skipped.
            var field = typeof(TileImageLoader).GetField("tileQueue", BindingFlags.NonPublic | BindingFlags.Instance);
            // The queue instance is captured once, which assumes the loader keeps the same stack
            // object for its lifetime.
            _tileQueue = field?.GetValue(_imageLoader) as ConcurrentStack<Tile>;
            _taskCountField = typeof(TileImageLoader).GetField("taskCount", BindingFlags.NonPublic | BindingFlags.Instance);
        }
        catch (Exception ex)
        {
            App.Logger.LogError(ex, ex.Message);
        }

    }

    readonly Stopwatch _lastLoad = new();

    /// <summary>
    /// Indicates whether there are tiles to load in the queue,
    /// a task load in the queue, or a task load in progress.
    /// Call this before LoadTilesAsync so that the _lastLoad stopwatch is valid if a load is occurring because
    /// because LoadTilesAsync will have been called and LoadTilesAsync restarts the stopwatch.
    /// </summary>
    public bool IsLoading
    {
        get
        {
            if (_tileQueue?.Count > 0)
            {
                return true;
            }

            // A load started within the last 100 ms counts as loading, covering the gap before
            // queued work shows up. A stopwatch that was never started reports 0 ms, so this is
            // also true before the first load.
            if (_lastLoad.ElapsedMilliseconds < 100)
            {
                return true;
            }

            if (_taskCountField != null)
            {
                var taskCount = (int?)_taskCountField.GetValue(_imageLoader);
                if (taskCount > 0)
                {
                    return true;
                }
            }
            // Cache reads within the last 100 ms also count as loading.
            if (BlobCache.LastCacheRequest > DateTime.Now.Subtract(TimeSpan.FromMilliseconds(100)))
            {
                return true;
            }
            return false;
        }
    }

    public async Task LoadTilesAsync(IEnumerable<Tile> tiles, TileSource tileSource, string cacheName, IProgress<double> progress)
    {
        if (_previewLoad != null)
        {
            tiles = await _previewLoad(tiles);
        }

        if (tileSource?.UriTemplate == null)
        {
            return;
        }

        // Don't load q=0
        if (tileSource.UriTemplate.Contains("{q}") && tiles != null)
        {
            tiles = tiles.Where(t => t.ZoomLevel != 0);
        }
        _lastLoad.Restart();
        await _imageLoader.LoadTilesAsync(tiles, tileSource, cacheName, progress);
    }
}
