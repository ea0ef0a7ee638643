/*
 * Wraps a DynamicData cache of screen geometries keyed by string, exposing its items for
 * enumeration and a Changed event that reports each change set as added, removed and updated
 * lists. The extension methods build the wrapper from a cache or from a change-set stream, which
 * is first materialized with AsObservableCache. Subscription is lazy: the first Changed handler
 * connects to the cache, and removing the last handler disposes that connection. Dispose tears
 * down both the subscription and the wrapped cache, so the wrapper owns the cache it is given.
 */
using DynamicData;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galsanex.ViewModel.Map;

public static class ObservableScreenGeometryCacheExtensions
{
    public static ObservableScreenGeometryCache ToObservableGeometryCache(
        this IObservableCache<ScreenGeometryViewModel, string> cache) => new(cache);

    public static ObservableScreenGeometryCache ToObservableGeometryCache(
        this IObservable<IChangeSet<ScreenGeometryViewModel, string>> observable) =>
        observable.AsObservableCache().ToObservableGeometryCache();
}

/// <summary>
/// Carries either the three per-reason lists or, from the second constructor, a reset flag with a
/// plain list in Updated, leaving Added and Removed null.
/// </summary>
public class ScreenGeometryCacheChangedEventArgs : AsyncEventArgs
{
    public ScreenGeometryCacheChangedEventArgs(
        IList<ScreenGeometryViewModel> added,
        IList<ScreenGeometryViewModel> removed,
        IList<ScreenGeometryViewModel> updated)
    {
        Added = added;
        Removed = removed;
        Updated = updated;
    }

    public ScreenGeometryCacheChangedEventArgs(bool reset, IEnumerable list)
    {
        Reset = reset;
        Updated = list;
    }

    public IList<ScreenGeometryViewModel> Added { get; }
    public IList<ScreenGeometryViewModel> Removed { get; }
    public IEnumerable Updated { get; }
    public bool Reset { get; }
}

public class ObservableScreenGeometryCache : IObservableScreenGeometry, IEnumerable<ScreenGeometryViewModel>, IDisposable
{
    private EventHandler<ScreenGeometryCacheChangedEventArgs> _changedEvent;
    private IDisposable _subscribed;

    public ObservableScreenGeometryCache(IObservableCache<ScreenGeometryViewModel, string> geometryCache)
    {
        GeometryCache = geometryCache;
    }

    public IObservableCache<ScreenGeometryViewModel, string> GeometryCache { get; }

    public IEnumerator<ScreenGeometryViewModel> GetEnumerator() => GeometryCache.Items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
        _subscribed?.Dispose();
        GeometryCache?.Dispose();
    }

    public event EventHandler<ScreenGeometryCacheChangedEventArgs> Changed
    {
        add
        {
            _changedEvent += value;
            // Connect first emits the cache's existing items as adds, so the first handler sees
            // the current contents before later changes; handlers attached afterwards share the
            // existing subscription and get no such replay.
            if (_subscribed == null) _subscribed = GeometryCache.Connect().SubscribeAsync(OnNextChangeSet);
        }

        remove
        {
            _changedEvent -= value;
            // Removing the last delegate leaves the combined handler null, which marks the point
            // to drop the cache subscription.
            if (_changedEvent == null)
            {
                _subscribed.Dispose();
                _subscribed = null;
            }
        }
    }

    public int Count => GeometryCache.Count;

    public async Task OnNextChangeSet(IChangeSet<ScreenGeometryViewModel, string> changes)
    {
        var added = new List<ScreenGeometryViewModel>();
        var removed = new List<ScreenGeometryViewModel>();
        var updated = new List<ScreenGeometryViewModel>();

        // Update and Refresh both go into the updated list, and each change contributes its
        // current item; any other reason, such as Moved, throws ArgumentOutOfRangeException.
        foreach (var c in changes)
            switch (c.Reason)
            {
                case ChangeReason.Add:
                    added.Add(c.Current);
                    break;
                case ChangeReason.Update:
                case ChangeReason.Refresh:
                    updated.Add(c.Current);
                    break;
                case ChangeReason.Remove:
                    removed.Add(c.Current);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

        await _changedEvent.InvokeAsync(this, new ScreenGeometryCacheChangedEventArgs(added, removed, updated));
    }
}
