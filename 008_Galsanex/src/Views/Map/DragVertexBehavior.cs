/*
 * Turns map touch events into vertex edits on the active feature: a Start touch near a vertex
 * picks it, later Move events drag it, and End writes the point back into the feature. One
 * instance keeps state across events, a drag-started flag and a debounce stopwatch, so each
 * gesture's events must reach it in Start, Move, End order.
 */
using DorneBex.Gis.Units;
using System.Collections.Generic;
using System.Diagnostics;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.Views.Map;

public class DragVertexBehavior
{
    /// <summary>
    /// Restarted when a touch selects a vertex that was not yet selected; for the next 140 ms,
    /// other touch events are swallowed instead of moving the vertex.
    /// </summary>
    private readonly Stopwatch _debounce = new Stopwatch();
    /// <summary>
    /// Set from the first handled Start until End; while set, TryDragNearbyVertex drags whatever
    /// vertex it is given without checking distance.
    /// </summary>
    private bool _dragStarted;

    public void TryPerformVertexDrag(MapTouchEventArgs e, WorkspaceMapViewModel vm)
    {
        if (vm?.IsMappingActive != true || vm.Map.IsMouseEdit == false)
        {
            _dragStarted = false;
            return;
        }

        if (_debounce.IsRunning)
        {
            // An End inside the 140 ms window ends the gesture with the vertex selected but not
            // moved; after the window, the timer is cleared and the event goes through the normal
            // path.
            if (_debounce.ElapsedMilliseconds <= 140)
            {
                if (e.MotionType == TouchMotionType.End)
                {
                    _dragStarted = false;
                    _debounce.Reset();
                    vm.Logger.Debug("Touch up cancelled debounce");
                }
                else
                {
                    // cancel map tap
                    e.Handled = true;
                }

                return;
            }

            _debounce.Reset();
            vm.Logger.Debug($"Debounce drag expired {e.MotionType}");
        }

        // Longitude becomes X and latitude becomes Y.
        var dragPoint = new GARRINIX.Geometry.Point2D(e.TouchPosition.Longitude, e.TouchPosition.Latitude);

        var activeFeature = vm.Map.ActiveMapFeature;
        var selectedVertex = activeFeature?.SelectedVertex;
        var selectableVertices = activeFeature?.CapturedPointGeometries;

        if (selectedVertex == null)
        {
            if (selectableVertices?.Count > 0)
            {
                TryDragNonSelectedVertex(e, selectableVertices, dragPoint, 2.5);
            }

            return;
        }

        // The selected vertex gets a wider radius (4 times the tolerance) than other vertices (2
        // times), so it wins when vertices lie close together.
        if (!TryDragNearbyVertex(e, selectedVertex, dragPoint, 4) && e.Handled == false)
        {
            TryDragNonSelectedVertex(e, selectableVertices, dragPoint, 2);
        }
    }

    private void TryDragNonSelectedVertex(
        MapTouchEventArgs e,
        IReadOnlyCollection<ActiveEditableVertexViewModel> selectableVertices,
        GARRINIX.Geometry.Point2D dragPoint,
        double toleranceMultiplier)
    {
        if (e.MotionType != TouchMotionType.Start)
        {
            return;
        }

        foreach (var vertex in selectableVertices)
        {
            if (TryDragNearbyVertex(e, vertex, dragPoint, toleranceMultiplier))
            {
                return;
            }
        }
    }

    private bool TryDragNearbyVertex(
        MapTouchEventArgs e,
        ActiveEditableVertexViewModel selectedVertex,
        GARRINIX.Geometry.Point2D dragPoint,
        double touchToleranceMultiplier)
    {
        GeoDistance dist = GARRINIX.Geometry.GeoMath.GetDistance(selectedVertex.Point, dragPoint);
        // With a 5 m tolerance and a multiplier of 4, a Start up to 20 m away counts.
        var isRelevantInitialTouch = dist.Meters <= e.SelectionToleranceInMeters * touchToleranceMultiplier &&
                                     e.MotionType == TouchMotionType.Start;

        if (isRelevantInitialTouch || _dragStarted)
        {
            PerformVertexDrag(e, selectedVertex, dragPoint);
            return true;
        }

        return false;
    }

    private void PerformVertexDrag(
        MapTouchEventArgs e,
        ActiveEditableVertexViewModel selectedVertex,
        GARRINIX.Geometry.Point2D dragPoint)
    {
        // cancel map tap
        e.Handled = true;

        // Only End writes the point into the feature through ReplaceCapturedPoint; Move events
        // only call DragVertexToPoint.
        if (e.MotionType == TouchMotionType.End)
        {
            // replace vertex
            selectedVertex.ActiveMapFeature.ReplaceCapturedPoint(selectedVertex.Index, dragPoint);
            _dragStarted = false;
        }
        else
        {
            _dragStarted = true;
            if (!selectedVertex.IsSelected)
            {
                // select the vertex first and start the debounce timer
                selectedVertex.IsSelected = true;
                _debounce.Restart();
                selectedVertex.Logger.Debug("Debounce drag");
            }
            else
            {
                selectedVertex.DragVertexToPoint(dragPoint);
            }
        }
    }
}
