/*
 * A map button that either adds the first captured point or replaces an existing one, taking the
 * map center in manual-capture mode and the last GNSS position otherwise. Selecting the button
 * runs the parameterless CapturePoint, which picks the source and passes GNSS fixes through a
 * filter that presents toasts. It then hands the point to the overload that validates it and
 * updates the parent's captured points. Invalidate recomputes text, icon and enabled state from
 * the captured-point count and capture mode, and it runs at the end of every call to the point
 * overload. From construction until Dispose, the button listens to the map's PropertyChanged, so a
 * change of IsManualCapture makes the parent re-check button visibility.
 */
using Galsanex.ViewModel;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Map;

/// <summary>
///     A MapFeatureButton for capturing a manual move position.
/// </summary>
public class MovePointButton : MapFeatureButton
{
    /// <summary>
    /// Wraps the injected filter; a Rejected result stops the capture before any point changes.
    /// </summary>
    private readonly GnssPositionFilterToastPresenter _positionFilter;

    public static string DefaultText => StringResources.MapFeature_UpdateGpsButton;

    public MovePointButton(MapFeatureViewModel parent, IGnssPositionFilter positionFilter) : base(parent, DefaultText,
        DefaultIcon)
    {
        _positionFilter = new GnssPositionFilterToastPresenter(positionFilter);
        // Removed again in Dispose; until then, the map's event holds a reference to this button.
        Parent.Map.PropertyChanged += OnMapPropertyChanged;
    }

    public static AppIcon DefaultIcon => AppIcon.icon_gps_update;

    public async Task CapturePoint(bool silentFail = false)
    {
        if (Map.IsManualCapture)
        {
            { // normal behavior if manual capture enabled
                Parent.Logger.LogDebug("Manual move at map center: ({X:R}, {Y:R})",
                    Map.CenterPoint?.X, Map.CenterPoint?.Y);
                await CapturePoint(Map.CenterPoint, silentFail);
            }
        }
        else if (!GeoLocator.IsListening)
        {
            Parent.Logger.LogInformation("GPS was not enabled when move point was selected");
            // On this path, no point is captured and Invalidate is not called; the user sees the
            // GNSS configuration message instead.
            await new GnssConfigurationMessage().Show().ConfigureAwait(false);
        }
        else
        {
            { // default behavior
                var position = GeoLocator.LastReceivedPosition;
                // A null position skips the filter and reaches the overload, which logs it as
                // invalid and only refreshes the button.
                if (position != null)
                {
                    var filterResult = await _positionFilter.Filter(position);
                    if (filterResult.Rejected) return;
                }

                await CapturePoint(position, silentFail);
            }
        }
    }

    public async Task CapturePoint(Point2D capturedPoint, bool silentFail = false)
    {
        // A point is accepted when it is non-null, neither coordinate is NaN, and at least one
        // coordinate is non-zero, so (0, 0) and (NaN, 5) both end in the warning branch.
        if (capturedPoint != null &&
            !double.IsNaN(capturedPoint.X) &&
            !double.IsNaN(capturedPoint.Y) &&
            (Math.Abs(capturedPoint.X) >= double.Epsilon ||
             Math.Abs(capturedPoint.Y) >= double.Epsilon))
        {
            var test = capturedPoint.X;
            if (test.Equals(0))
            {
                test = capturedPoint.Y;
                if (test.Equals(0)) Logger.LogWarning("Cannot capture point at position 0,0");
            }

            // With no points yet, the capture appends; otherwise it replaces the selected point,
            // or the last one when none is selected, e.g. with three points and none selected,
            // index 2 is replaced.
            if (Parent.CapturedPointsSource.Count == 0)
                Parent.AddCapturedPoint(capturedPoint);
            else
            {
                int? index = Parent.CapturedPointGeometries.FirstOrDefault(g => g.IsSelected)?.Index;
                if (!index.HasValue || index < 0) index = Parent.CapturedPointsSource.Count - 1;
                Parent.ReplaceCapturedPoint(index.Value, capturedPoint);
            }

            // Recentres on GPS when the point is the last GNSS position itself, or when the map is
            // in neither manual capture nor mouse edit.
            if (capturedPoint == GeoLocator.LastReceivedPosition ||
                !(Map.IsManualCapture || Map.IsMouseEdit))
                await Map.RaiseCenterOnGps().ConfigureAwait(false);
        }
        else
        {
            Logger.LogWarning("Captured point is not valid: {capturedPoint}", capturedPoint);
        }

        Invalidate();
    }

    public override void Invalidate()
    {
        if (Parent.CapturedPointsSource.Count > 0)
        {
            IsEnabled = true;
            if (Parent.Map.IsManualCapture)
            {
                { // regular behavior
                    Text = StringResources.MapFeature_MoveButton;
                    Icon = AppIcon.icon_move_point;
                }
            }
            else
            {
                { // default behavior
                    Text = StringResources.MapFeature_MoveGpsButton;
                    Icon = AppIcon.icon_move_point;
                }
            }
        }
        else if (Parent.MappingButtons?.OfType<AddPointButton>().Any() == true)
        {
            Icon = AppIcon.icon_move_point;
            IsEnabled = false;
            Text = Parent.Map.IsManualCapture
                ? StringResources.MapFeature_MoveButton
                : StringResources.MapFeature_MoveGpsButton;
        }
        else
        {
            Icon = AppIcon.icon_move_point;
            if (Parent.GeoLocator?.IsListening == true && !Parent.Map.IsManualCapture)
            {
                Text = StringResources.MapFeature_CaptureGpsButton;
            }
            else
            {
                Text = StringResources.MapFeature_AddPointButton;
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            Parent.Map.PropertyChanged -= OnMapPropertyChanged;
        }
    }

    /// <inheritdoc />
    protected override Task OnSelect()
    {
        return CapturePoint();
    }

    private void OnMapPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only IsManualCapture changes trigger a visibility refresh; other map properties are
        // ignored.
        if (nameof(IMapViewModel.IsManualCapture).Equals(e.PropertyName))
            Parent.InvalidateButtonVisibility();
    }
}
