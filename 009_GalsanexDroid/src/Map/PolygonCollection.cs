/*
 * Keeps native Google Maps polygons in step with a bound collection of screen geometry view
 * models, and rebuilds their shapes when the camera settles at a new zoom. Update builds polygon
 * options on a background task, then removes stale polygons and adds new ones on the main thread
 * in batches. Each shown geometry is wrapped in a pooled PolygonVisual that is tracked in two
 * dictionaries, one keyed by view model and one by native polygon id, which AddPolygon and
 * RemovePolygon change together. OnCameraChange only records the camera; OnCameraIdle queues every
 * visual into an unbounded channel whose handler rebuilds it on the thread pool. Each Update
 * cancels rebuilds queued before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Gms.Maps.Utils;
using Android.Gms.Maps.Utils.Collections;
using LorroMex;
using GARRINIX.Geometry;
using Microsoft.Extensions.ObjectPool;
using Galsanex.ViewModel.Map;
using Galsanex.Views;
using Galsanex.Views.Map;
using Xamarin.Essentials;
using Polygon = Galsanex.ViewModel.Map.Polygon;

namespace Galsanex.Droid.Map;

internal sealed class PolygonCollection : ObservableCollectionBinder<ScreenGeometryViewModel>, ICameraAware, IScreenGeometryCollection
{
    /// <summary>
    /// Number of polygons added per main-thread dispatch, so 250 options are added in three
    /// dispatches of 100, 100 and 50.
    /// </summary>
    private const int MainThreadUpdateBatchSize = 100;
    /// <summary>
    /// The loading indicator is shown only when added plus removed exceeds this: 10 changes show
    /// nothing, 11 do.
    /// </summary>
    private const int MinimumGeometryCountForLoading = 10;
    private readonly DataChannel<PolygonCollection.PolygonRebuild> _geometryUpdateChannel;
    private readonly LoadingHelper _loadingHelper;
    private readonly PolygonManager.Collection _polygons;
    private readonly ObjectPool<PolygonVisual> _polygonVisualPool;
    /// <summary>
    /// Stays null until the first OnCameraChange; until then rebuilds are not queued and options
    /// are built with zoom int.MaxValue.
    /// </summary>
    private CameraPosition? _cameraPosition;
    /// <summary>
    /// Zoom at which rebuilds were last queued; it starts at 0.
    /// </summary>
    private double _lastZoom;
    private readonly Dictionary<string, PolygonVisual> _polygonIdToVisualMap = new();
    private readonly Dictionary<ScreenGeometryViewModel, PolygonVisual> _polygonMap = new();
    /// <summary>
    /// Replaced on each Update, so rebuilds queued earlier see a cancelled token and are skipped.
    /// </summary>
    private CancellationTokenSource _rebuildCancellationTokenSource = new();

    public PolygonCollection(PolygonManager polygonManager, LoadingHelper loadingHelper)
    {
        this._loadingHelper = loadingHelper;
        this._polygons = polygonManager.NewCollection();

        // At most 250 returned visuals are kept for reuse; any beyond that are not retained.
        DefaultObjectPoolProvider provider = new DefaultObjectPoolProvider { MaximumRetained = 250 };
        this._polygonVisualPool = provider.Create(new DefaultPooledObjectPolicy<PolygonVisual>());
        this._geometryUpdateChannel = DataChannel.CreateUnbounded<PolygonCollection.PolygonRebuild>(async (rebuild,
            cancellationToken) =>
        {
            await Task.Run(async () =>
            {
                try
                {
                    // Skips the work if the channel or the Update generation that queued this item
                    // has been cancelled.
                    if (cancellationToken.IsCancellationRequested || rebuild.CancellationToken.IsCancellationRequested)
                        return;

                    // The zoom is read when the item is processed, not when it was queued, so a
                    // late item rebuilds at the newest zoom.
                    float? zoom = this._cameraPosition?.Zoom;
                    if (!zoom.HasValue)
                        return;

                    await rebuild.Visual.RebuildPolygon(zoom.Value).ConfigureAwait(false);
                }
                finally
                {
                    // Completion is the loading token taken in QueueRebuild; disposing it here
                    // ends that loading state even when the rebuild is skipped or throws.
                    rebuild.Completion?.Dispose();
                }
            }).ConfigureAwait(false);
        });
    }

    public void OnCameraChange(CameraPosition cameraPosition)
    {
        this._cameraPosition = cameraPosition;
    }

    public void OnCameraIdle()
    {
        if (this._cameraPosition is null)
            return;

        // Zoom changes under 0.0001 are ignored, so panning without zooming queues no rebuilds.
        if (Math.Abs(this._lastZoom - this._cameraPosition.Zoom) < 0.0001)
            return;

        this._lastZoom = this._cameraPosition.Zoom;
        foreach (PolygonVisual polygonVisual in this._polygonIdToVisualMap.Values)
        {
            this.QueueRebuild(polygonVisual);
        }
    }

    public IEnumerable<ScreenGeometryViewModel> FindGeometryForPosition(Point2D position, double toleranceInMeters)
    {
        // Point2D X is taken as longitude and Y as latitude; toleranceInMeters plays no part in
        // the lookup.
        return this.GetGeometry(new LatLng(position.Y, position.X));
    }

    public IEnumerable<ScreenGeometryViewModel> GetGeometry(LatLng position)
    {
        // Only visible polygons are tested; the false argument makes PolyUtil treat edges as rhumb
        // lines rather than geodesics.
        return this._polygonIdToVisualMap.Values
            .Where(v => v.IsVisible && PolyUtil.ContainsLocation(position, v.Polygon.Points, false))
            .Select(v => v.GeometryViewModel);
    }

    public ScreenGeometryViewModel? GetGeometry(Android.Gms.Maps.Model.Polygon polygon)
    {
        // Maps a native polygon, for example one passed to the click listener, back to its view
        // model through the id map.
        if (this._polygonIdToVisualMap.TryGetValue(polygon.Id, out PolygonVisual? visual))
        {
            return visual.GeometryViewModel;
        }

        return default;
    }

    public void QueueRebuild(PolygonVisual polygonVisual)
    {
        float? zoom = this._cameraPosition?.Zoom;
        if (!zoom.HasValue)
            return;

        // Every queued item carries its own loading token and the token of the current Update
        // generation.
        PolygonCollection.PolygonRebuild item = new PolygonCollection.PolygonRebuild(polygonVisual,
            this._loadingHelper.EnableLoading(), this._rebuildCancellationTokenSource.Token);
        this._geometryUpdateChannel.TryWrite(item);
    }

    public void SetOnPolygonClickListener(GoogleMap.IOnPolygonClickListener? clickListener)
    {
        this._polygons.SetOnPolygonClickListener(clickListener);
    }

    protected override void Clear()
    {
        // Keys are copied first because RemovePolygon removes entries from _polygonMap while the
        // loop runs.
        List<ScreenGeometryViewModel> geometry = this._polygonMap.Keys.ToList();
        if (geometry.Count == 0)
            return;

        foreach (ScreenGeometryViewModel screenGeometry in geometry)
        {
            this.RemovePolygon(screenGeometry);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            this._geometryUpdateChannel.Dispose();

            this._polygons.Clear();
            this._polygons.SetOnPolygonClickListener(null);
            this._polygons.Dispose();
            this._polygonMap.Clear();
            this._polygonIdToVisualMap.Clear();
            this._polygonVisualPool.TryDispose();
        }

        base.Dispose(disposing);
    }

    protected override async Task Reset(IEnumerable<ScreenGeometryViewModel> items)
    {
        // Only the differences between the requested items and the view models already shown are
        // passed to Update.
        var (addedItems, removedItems) =
            ScreenGeometryViewModel.FindDifferences(items, this._polygonMap.Keys);

        await this.Update(addedItems, removedItems);
    }

    protected override async Task Update(IEnumerable<ScreenGeometryViewModel> addedItems,
        IEnumerable<ScreenGeometryViewModel> removedItems)
    {
        // Disposable.Empty lets the using block below run unchanged when no loading indicator is
        // needed.
        IDisposable? loadingToken = Disposable.Empty;

        List<ScreenGeometryViewModel> localAddedGeometries = addedItems.ToList();
        List<ScreenGeometryViewModel> localRemovedGeometries = removedItems.ToList();

        int totalCount = localAddedGeometries.Count + localRemovedGeometries.Count;
        if (totalCount == 0)
            return;

        if (totalCount > PolygonCollection.MinimumGeometryCountForLoading)
        {
            loadingToken = this._loadingHelper.EnableLoading();
        }

        using (loadingToken)
        {
            // Pending rebuilds of the previous set are cancelled before the token is replaced.
            this._rebuildCancellationTokenSource?.Cancel();
            this._rebuildCancellationTokenSource = new();

            // Options are built off the main thread; each call reads _cameraPosition at that
            // moment to pick simplification.
            var options = await Task.Run(() =>
            {
                return localAddedGeometries
                    .Select(g => (Geometry: g, Options: this.GetPolygonOptionsForAdd(g))).ToList();
            }).ConfigureAwait(false);

            // All removals run in a single main-thread call before any adds.
            if (localRemovedGeometries.Count > 0)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    foreach (ScreenGeometryViewModel removed in localRemovedGeometries)
                    {
                        this.RemovePolygon(removed);
                    }
                }).ConfigureAwait(false);
            }

            // Geometries whose points came out empty have null options and are never added; adds
            // are split into batches of 100, each in its own main-thread call.
            foreach (IEnumerable<(ScreenGeometryViewModel Geometry, PolygonOptions? Options)>
                     batch in options.Where(polygon => polygon.Options is not null)
                         .Batch(PolygonCollection.MainThreadUpdateBatchSize))
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    foreach ((ScreenGeometryViewModel Geometry, PolygonOptions? Options) polygon in batch)
                    {
                        this.AddPolygon(polygon.Geometry, polygon.Options!);
                    }
                }).ConfigureAwait(false);
            }
        }
    }

    private void AddPolygon(ScreenGeometryViewModel geometry, PolygonOptions polygonOptions)
    {
        if (geometry is null)
            throw new ArgumentNullException(nameof(geometry));

        // Adding a view model that is already shown first removes its old polygon, so neither
        // dictionary keeps a stale visual.
        if (this._polygonMap.ContainsKey(geometry))
        {
            this.RemovePolygon(geometry);
        }

        Android.Gms.Maps.Model.Polygon polygon = this._polygons.AddPolygon(polygonOptions);

        // A pooled visual is reused; Collection is set here and cleared again in RemovePolygon
        // before the visual goes back to the pool.
        PolygonVisual polygonVisual = this._polygonVisualPool.Get();
        polygonVisual.Collection = this;
        polygonVisual.Enable(polygon, geometry);

        this._polygonMap[geometry] = polygonVisual;
        // The id key comes from the visual after Enable has attached the native polygon.
        this._polygonIdToVisualMap[polygonVisual.PolygonId] = polygonVisual;
    }

    private PolygonOptions? GetPolygonOptionsForAdd(ScreenGeometryViewModel geometry)
    {
        // Polygons are drawn at z-index 400 and start hidden.
        PolygonOptions polygonOptions = geometry.GetPolygonOptions().InvokeZIndex(400f)
            .Visible(false); //This will be set when making the points (result could be empty, resulting in no visibility);
        // Simplification depends on the current zoom, or int.MaxValue when no camera position has
        // been seen yet.
        geometry.FillPolygonPoints(polygonOptions.Points,
            PolySimplify.GetSimplifyOptions(geometry, this._cameraPosition?.Zoom ?? int.MaxValue));

        // No points means nothing to draw, so null tells Update to skip this geometry.
        if (polygonOptions.Points.Count == 0)
            return default;

        return polygonOptions;
    }

    private void RemovePolygon(ScreenGeometryViewModel geometry)
    {
        if (!this._polygonMap.TryGetValue(geometry, out var polygon))
            return;

        // Both dictionaries and the native collection are updated together, then the visual is
        // disabled and returned to the pool.
        this._polygonMap.Remove(geometry);
        this._polygonIdToVisualMap.Remove(polygon.PolygonId);
        this._polygons.Remove(polygon.Polygon);
        polygon.Collection = null;
        polygon.Disable();

        this._polygonVisualPool.Return(polygon);
    }

    /// <summary>
    /// One queued rebuild: the visual to rebuild, the loading token to release when done, and the
    /// token of the Update generation that queued it.
    /// </summary>
    private sealed record PolygonRebuild(PolygonVisual Visual, IDisposable Completion, CancellationToken CancellationToken)
    {
    }
}
