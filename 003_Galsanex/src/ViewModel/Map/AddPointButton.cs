/*
 * A map toolbar button that adds a captured point to the current feature. In manual capture mode
 * the point is the map centre; otherwise it is the latest GNSS fix that passes the position
 * filter. The button listens to the map's property changes so that toggling mouse editing disables
 * it, and it stops listening on dispose. Selecting it checks the position, skips a repeat of the
 * last captured point, and inserts the point after the selected one or appends it. It then may
 * re-centre the map and refreshes the other buttons.
 */
using CommunityToolkit.Mvvm.Input;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using DorneBex.Gis.Units;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Map;

public class AddPointButton : MapFeatureButton
{
    private readonly IGnssPositionFilter _positionFilter;

    public AddPointButton(MapFeatureViewModel parent, IGnssPositionFilter positionFilter)
        : base(parent, StringResources.Add, AppIcon.Add)
    {
        _positionFilter = positionFilter ?? throw new ArgumentNullException(nameof(positionFilter));
        // This handler is paired with the unsubscribe in Dispose, so the map stops calling a
        // disposed button.
        Map.PropertyChanged += OnMapPropertyChanged;
    }

    protected override void Dispose(bool disposing)
    {
        Map.PropertyChanged -= OnMapPropertyChanged;
        base.Dispose(disposing);
    }

    private void OnMapPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Map.IsMouseEdit))
        {
            // The refresh is queued on the UI thread because the enabled state is bound UI state;
            // if Map.App is null, nothing is refreshed.
            Map.App?.BeginInvokeOnUI(() =>
            {
                Invalidate();
                InvalidateCanSelect();
            });
        }
    }

    protected override Task? OnSelect() => AddCapturedPoint();

    public override void Invalidate() =>
        IsEnabled = !Map.IsMouseEdit;

    private async Task AddCapturedPoint()
    {
        // This matches Invalidate, so no point is added while mouse editing is on, even if
        // selection gets through.
        if (Map.IsMouseEdit)
            return;

        Point2D? capturedPosition;

        if (Map.IsManualCapture)
        {
            capturedPosition = Map.CenterPoint;

            Parent.Logger.LogDebug("Manual capture at map center: ({X:R}, {Y:R})",
                capturedPosition?.X, capturedPosition?.Y);
        }
        else
        {
            if (!GeoLocator.IsListening)
            {
                Parent.Logger.LogInformation("GPS was not enabled when add point was selected");

                // After the configuration message closes, capture is still attempted; if GPS is
                // still off, a null position leads to the warning below.
                await new GnssConfigurationMessage().Show().ConfigureAwait(false);
            }

            capturedPosition = await CaptureGpsPoint();
        }

        // A position of exactly (0, 0), or one with a NaN coordinate, is treated the same as
        // having no fix.
        if (capturedPosition is null ||
            (capturedPosition.X == 0.0 && capturedPosition.Y == 0.0) ||
            double.IsNaN(capturedPosition.X) || double.IsNaN(capturedPosition.Y))
        {
            Parent.Logger.LogWarning("No position available to add captured point");

            await ToastNotification.ShowWarning(StringResources.MapFeature_FailedToAddPointNoGps);
        }
        else if (capturedPosition == Parent.LastCapturedPoint)
            Logger.LogInformation("Add point was not performed because the capture position has not changed");
        else
        {
            AddPoint(capturedPosition);

            // If manual capture (or mouse-edit) is on, then there is no center to center on
            // Otherwise, if auto-center is on, then re-center the map on the new GPS position
            if (!Map.IsManualCapture && !Map.IsMouseEdit)
                await Map.RaiseCenterOnGps().ConfigureAwait(false);

            // Make sure Undo is visible
            Parent.InvalidateButtonVisibility();
        }
    }

    /// <summary>
    /// Returns the last received fix, or null when there is none or when the filter rejects it and
    /// the accuracy warning leaves it rejected.
    /// </summary>
    private async Task<GARRINIX.Positioning.GnssPosition?> CaptureGpsPoint()
    {
        // Filter out the rejected position, if configured
        GnssPosition? position = GeoLocator.LastReceivedPosition;

        if (position != null)
        {
            var filterResult = _positionFilter.Filter(position);

            if (filterResult.Rejected)
            {
                filterResult = await GnssPositionFilterToastPresenter.WarnOnAccuracyRejection(filterResult);

                if (filterResult.Rejected)
                {
                    Logger.LogDebug($"Add {position} rejected because it did not meet accuracy requirements");
                    position = null;
                }
            }
        }

        return position;
    }

    /// <summary>
    /// Projects half the distance along the bearing from the selected point. For example, points
    /// 100 m apart give a midpoint 50 m from the selected point, and the full 100 m is returned
    /// alongside it.
    /// </summary>
    private static (Point2D, GeoDistance) GetMidpoint(Point2D selected, Point2D nextPoint)
    {
        double bearing = GeoMath.GetBearing(selected, nextPoint);
        GeoDistance distance = selected.DistanceTo(nextPoint);
        Point2D midpoint = GeoMath.GetDestinationCoordinate(selected, bearing, distance.Meters / 2.0);
        return (midpoint, distance);
    }

    public void AddPoint(Point2D? capturedPoint)
    {
        if (capturedPoint == null || (capturedPoint.X == 0.0 && capturedPoint.Y == 0.0))
        {
            Logger.LogError("Cannot add empty/null point");
            return;
        }

        // The point goes in after the selected point, so a selected index of 2 inserts at 3. With
        // no selection the index stays null, both comparisons are false, and the point is
        // appended.
        int? selectedIndex = Parent.CapturedPointGeometries.FirstOrDefault(g => g.IsSelected)?.Index;
        int? index = null;

        if (selectedIndex >= 0)
            index = selectedIndex + 1;

        if (index >= 0)
            Parent.InsertCapturedPoint(index.Value, capturedPoint);
        else
            Parent.AddCapturedPoint(capturedPoint);

        // Manually invalidate separate feature button
        Parent.MappingButtons.OfType<MovePointButton>().FirstOrDefault()?.Invalidate();
    }
}
