/*
 * Mirrors a bound collection of screen geometry view models as Google Maps polylines and keeps
 * their detail matched to the camera zoom. Update and Reset build polyline options off the main
 * thread, then remove and add map polylines on the main thread in batches. Each polyline is
 * recorded in two dictionaries, one keyed by view model and one by polyline id. When the camera
 * settles at a new zoom, every visual is queued on an unbounded channel whose consumer rebuilds it
 * on the thread pool at the latest zoom. Replacing the cancellation token source in Update makes
 * rebuilds queued before it skip their work.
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
using GARRINIX.Map;
using Microsoft.Extensions.ObjectPool;
using Galsanex.ViewModel.Map;
using Galsanex.Views;
using Galsanex.Views.Map;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Android;

namespace Galsanex.Droid.Map
{
  internal sealed class PolylineCollection : ObservableCollectionBinder<ScreenGeometryViewModel>, ICameraAware,
    IScreenGeometryCollection
  {
    /// <summary>
    /// Number of polylines added per main-thread call, so 397 new polylines go in as three calls of
    /// 150, 150 and 97.
    /// </summary>
    private const int MainThreadUpdateBatchSize = 150;
    /// <summary>
    /// Changes must exceed this count to show the loading indicator: 5 added plus 6 removed (11)
    /// shows it, while 10 does not.
    /// </summary>
    private const int MinimumGeometryCountForLoading = 10;

    /// <summary>
    /// Lets a tapped map polyline's id be traced back to its visual; AddPolyline and RemovePolyline
    /// keep it in step with _polylineMap.
    /// </summary>
    private readonly Dictionary<string, PolylineVisual> _idToPolylineMap = new();
    private readonly LoadingHelper _loadingHelper;
    private readonly Dictionary<ScreenGeometryViewModel, PolylineVisual> _polylineMap = new();
    private readonly DataChannel<PolylineRebuild> _geometryUpdateChannel;
    private readonly PolylineManager.Collection _polylines;
    private readonly ObjectPool<PolylineVisual> _polylineVisualPool;

    private CameraPosition? _cameraPosition;
    private double _lastZoom;
    /// <summary>
    /// Replaced on every Update. Each rebuild request carries the token that was current when it
    /// was queued, so cancelling the source drops requests still waiting.
    /// </summary>
    private CancellationTokenSource _rebuildCancellationTokenSource = new();


    public PolylineCollection(PolylineManager polylineManager, LoadingHelper loadingHelper)
    {
      _loadingHelper = loadingHelper;
      _polylines = polylineManager.NewCollection();

      // Up to 250 released visuals are kept for reuse by AddPolyline.
      DefaultObjectPoolProvider provider = new() { MaximumRetained = 250 };
      _polylineVisualPool = provider.Create(new DefaultPooledObjectPolicy<PolylineVisual>());
      _geometryUpdateChannel = DataChannel.CreateUnbounded<PolylineRebuild>(
        async (rebuild, cancellationToken) =>
        {
          // The rebuild runs on the thread pool rather than on the channel's reader.
          await Task.Run(async () =>
          {
            try
            {
              // Skips work when the channel is shutting down or when an Update has started since
              // this rebuild was queued.
              if (cancellationToken.IsCancellationRequested ||
                  rebuild.CancellationToken.IsCancellationRequested)
              {
                return;
              }

              // Reads the camera at run time, so a rebuild queued at one zoom uses whatever zoom
              // the camera has when it runs.
              float? currentZoom = _cameraPosition?.Zoom;
              if (!currentZoom.HasValue)
              {
                return;
              }

              await rebuild.Visual.RebuildPolyline(currentZoom.Value);
            }
            finally
            {
              // Ends the loading indication taken in QueueRebuild on every path, including skips
              // and failures.
              rebuild.Completion?.Dispose();
            }
          }).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// One queued rebuild: the visual, the loading handle to release when done (may be null), and
    /// the token of the Update generation it belongs to.
    /// </summary>
    private sealed record PolylineRebuild(
      PolylineVisual Visual,
      IDisposable? Completion,
      CancellationToken CancellationToken);

    public void OnCameraChange(CameraPosition cameraPosition)
    {
      // Only stores the position; rebuilds wait for OnCameraIdle.
      _cameraPosition = cameraPosition;
    }

    public void OnCameraIdle()
    {
      if (_cameraPosition == null)
      {
        return;
      }

      // Ignores moves that leave the zoom unchanged, such as a pan: going from 12.0 to 12.00005
      // differs by less than 0.0001, so nothing is queued.
      if (Math.Abs(_lastZoom - _cameraPosition.Zoom) < 0.0001)
      {
        return;
      }

      _lastZoom = _cameraPosition.Zoom;

      foreach (PolylineVisual visual in _polylineMap.Values)
      {
        // Every visual gets its own request and its own loading handle.
        QueueRebuild(visual);
      }
    }

    public IEnumerable<ScreenGeometryViewModel> GetGeometry(LatLng position, double toleranceInMeters)
    {
      // Returns the view models of visible polylines that pass within toleranceInMeters of the
      // position, tested along straight (non-geodesic) segments of each polyline's current points.
      return _idToPolylineMap.Values
        .Where(v => v.IsVisible &&
                    PolyUtil.IsLocationOnPath(position, v.Polyline.Points, false, toleranceInMeters))
        .Select(v => v.GeometryViewModel);
    }

    public ScreenGeometryViewModel? GetGeometry(Polyline polyline)
    {
      // Returns null for polylines this collection does not track.
      if (!_idToPolylineMap.TryGetValue(polyline.Id, out PolylineVisual? visual))
      {
        return null;
      }

      return visual.GeometryViewModel;
    }

    public void QueueRebuild(PolylineVisual polylineVisual)
    {
      // Each request takes a loading handle that the consumer releases after the rebuild or the
      // skip.
      _geometryUpdateChannel.TryWrite(
        new PolylineRebuild(polylineVisual, _loadingHelper.EnableLoading(), _rebuildCancellationTokenSource.Token));
    }

    public void SetOnPolylineClickListener(GoogleMap.IOnPolylineClickListener? clickListener)
    {
      _polylines.SetOnPolylineClickListener(clickListener);
    }

    protected override void Clear()
    {
      // Keys are copied first because RemovePolyline removes entries from _polylineMap while the
      // loop runs.
      List<ScreenGeometryViewModel> keysList = _polylineMap.Keys.ToList();
      if (keysList.Count == 0)
      {
        return;
      }

      foreach (ScreenGeometryViewModel key in keysList)
      {
        RemovePolyline(key);
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Cancelling first makes any queued rebuilds skip before the channel and the map polylines
        // go away.
        _rebuildCancellationTokenSource.Cancel();
        _geometryUpdateChannel.Dispose();
        _polylines.Clear();
        _polylines.SetOnPolylineClickListener(null);
        _polylines.Dispose();
        _polylineMap.Clear();
        _idToPolylineMap.Clear();

        _polylineVisualPool.TryDispose();
      }

      base.Dispose(disposing);
    }

    public IEnumerable<ScreenGeometryViewModel> FindGeometryForPosition(Point2D position, double toleranceInMeters)
    {
      // Point2D X is used as longitude and Y as latitude.
      return GetGeometry(new LatLng(position.Y, position.X), toleranceInMeters);
    }


    /// <summary>
    /// Brings the map in line with a complete new item set: FindDifferences compares it with the
    /// tracked view models, and Update applies only the additions and removals.
    /// </summary>
    protected override async Task Reset(IEnumerable<ScreenGeometryViewModel> items)
    {
      (IEnumerable<ScreenGeometryViewModel> added, ICollection<ScreenGeometryViewModel> removed) =
        ScreenGeometryViewModel.FindDifferences(items, _polylineMap.Keys);
      await Update(added, removed);
    }

    protected override async Task Update(IEnumerable<ScreenGeometryViewModel> addedItems,
      IEnumerable<ScreenGeometryViewModel> removedItems)
    {
      IDisposable loadingCompletion = Disposable.Empty;
      // The inputs are materialized once because they are counted here and enumerated again on
      // other threads.
      List<ScreenGeometryViewModel> localAddedGeometries = addedItems.ToList();
      List<ScreenGeometryViewModel> localRemovedGeometries = removedItems.ToList();
      int geometryCount = localAddedGeometries.Count + localRemovedGeometries.Count;
      if (geometryCount == 0)
      {
        return;
      }

      if (geometryCount > MinimumGeometryCountForLoading)
      {
        loadingCompletion = _loadingHelper.EnableLoading();
      }

      using (loadingCompletion)
      {
        // Starting a new generation cancels rebuilds queued against the previous set of polylines.
        _rebuildCancellationTokenSource.Cancel();
        _rebuildCancellationTokenSource = new CancellationTokenSource();

        // Options, including point simplification, are computed on the thread pool. Because of
        // ConfigureAwait(false), the code after this await does not return to the main thread, so
        // the map changes below are marshalled back to it.
        List<PlotOptions<ScreenGeometryViewModel, PolylineOptions>> options = await Task.Run(() =>
        {
          return localAddedGeometries.Select(g => new PlotOptions<ScreenGeometryViewModel, PolylineOptions>(g,
            GetPolylineOptionsForAdd(g))).ToList();
        }).ConfigureAwait(false);

        // All removals run in a single main-thread call before any additions.
        if (localRemovedGeometries.Count > 0)
        {
          await MainThread.InvokeOnMainThreadAsync(() =>
          {
            foreach (ScreenGeometryViewModel geometry in localRemovedGeometries)
            {
              RemovePolyline(geometry);
            }
          });
        }

        // Geometries whose options came back null (no points) are skipped, and batching keeps each
        // main-thread call short.
        foreach (IEnumerable<PlotOptions<ScreenGeometryViewModel, PolylineOptions>> batch in options
                   .Where(polygon => polygon.Options != null).Batch(MainThreadUpdateBatchSize))
        {
          await MainThread.InvokeOnMainThreadAsync(() =>
          {
            foreach (PlotOptions<ScreenGeometryViewModel, PolylineOptions> p in batch)
            {
              AddPolyline(p.Geometry, p.Options!);
            }
          });
        }
      }
    }

    private void AddPolyline(ScreenGeometryViewModel geometry, PolylineOptions polylineOptions)
    {
      if (geometry == null)
      {
        throw new ArgumentNullException(nameof(geometry));
      }

      // Re-adding a tracked geometry replaces its old polyline instead of leaving a duplicate.
      if (_polylineMap.ContainsKey(geometry))
      {
        RemovePolyline(geometry);
      }

      Polyline polyline = _polylines.AddPolyline(polylineOptions);
      // A pooled visual is bound to the new map polyline and its view model, and Collection gives
      // it a reference back to this instance.
      PolylineVisual polylineVisual = _polylineVisualPool.Get();
      polylineVisual.Collection = this;
      polylineVisual.Enable(polyline, geometry);

      _polylineMap[geometry] = polylineVisual;
      _idToPolylineMap[polylineVisual.PolylineId] = polylineVisual;
    }

    private PolylineOptions? GetPolylineOptionsForAdd(ScreenGeometryViewModel geometry)
    {
      // New polylines start hidden at z-index 500.
      PolylineOptions options = geometry.GetPolylineOptions()
        .InvokeZIndex(500)
        .Visible(false);

      // Points are simplified for the current zoom; before any camera position is known,
      // int.MaxValue as a float is passed as the zoom.
      geometry.FillPolylinePoints(options.Points,
        PolySimplify.GetSimplifyOptions(geometry, _cameraPosition?.Zoom ?? 2147483647f));
      // A geometry with no usable points gets null, which Update skips.
      if (options.Points.Count == 0)
      {
        return null;
      }

      return options;
    }

    private void RemovePolyline(ScreenGeometryViewModel geometry)
    {
      if (_polylineMap.TryGetValue(geometry, out PolylineVisual? visual))
      {
        // Removes the entry from both lookups, takes the polyline off the map, and unbinds the
        // visual before returning it to the pool for reuse.
        _polylineMap.Remove(geometry);
        _idToPolylineMap.Remove(visual.PolylineId);
        _polylines.Remove(visual.Polyline);
        visual.Collection = null;
        visual.Disable();
        _polylineVisualPool.Return(visual);
      }
    }
  }
}
