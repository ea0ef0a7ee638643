/*
 * Drives a toggle button that starts and pauses automated GNSS point capture on the map. When the
 * locator is not listening and capture is not manual, selecting the button first shows GNSS
 * configuration, then either opens a capture session or stops the current one. Each position from
 * the session goes through the GNSS filter, wrapped in a banner presenter, and then through
 * EvaluatePosition. EvaluatePosition drops invalid points and points that fail the saved distance
 * or time criteria, and hands the rest to the parent view model. Stopping tries once more to
 * capture the last received position and always disposes the session and banner presenter.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Galsanex.Properties;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using GARRINIX.Geometry; using Galsanex.Data;

namespace Galsanex.ViewModel.Map;

public class StartStopCaptureButton : MapFeatureButton
{
    private readonly IGnssPositionFilter _positionFilter;
    private IGeoLocationSession _session;
    private GnssPositionFilterBannerPresenter _bannerPresenter;

    public StartStopCaptureButton(MapFeatureViewModel parent, IGnssPositionFilter positionFilter)
        : base(parent, StringResources.Start, AppIcon.PinDrop)
    {
        _positionFilter = positionFilter;
        Map.AutomatedCaptureSettings.SupportsTimeOrDistanceCriteria = true;
    }

    public AutomatedCaptureSettingsViewModel Settings => Map.AutomatedCaptureSettings;

    protected override async Task OnSelect()
    {
        if (Map.GeoLocator?.IsListening != true)
        {
            // Configure GPS when not manual capture mode.
            if (!Map.IsManualCapture)
            {
                await new GnssConfigurationMessage().Show().ConfigureAwait(false);
            }
            InvalidateButtonVisibility();
        }

        // The state is toggled before starting or stopping, so IsSelected is already true inside
        // OnStart and already false inside OnStop.
        IsSelected = !IsSelected;
        Map.ShowAutomatedCaptureSettings = IsSelected;

        var settings = Settings;
        settings.SupportsTimeOrDistanceCriteria = true;

        if (IsSelected)
        {
            await OnStart().ConfigureAwait(false);
        }
        else
        {
            OnStop();
        }

        InvalidateButtonVisibility();
    }

    /// <inheritdoc />
    public override void Invalidate()
    {
        // When not selected and points have been captured, the text is Resume; a null points
        // source makes the comparison false, so the text is Start.
        Text = IsSelected ? StringResources.Pause : Parent.CapturedPointsSource?.Count > 0 ? StringResources.Resume : StringResources.Start;
        Icon = IsSelected ? AppIcon.Pause : AppIcon.PinDrop;
    }

    public void InvalidateButtonVisibility()
    {
        Parent.InvalidateButtonVisibility();
    }

    protected virtual void OnStop()
    {
        try
        {
            // Returning here still runs the finally block, so manual mode also releases any
            // session and banner presenter.
            if (Map.IsManualCapture)
            {
                return;
            }

            var lastPoint = GeoLocator.LastReceivedPosition;

            if (lastPoint != null &&
                lastPoint != Parent.LastCapturedPoint &&
                lastPoint != Parent.CapturedPointsSource.Items.LastOrDefault()
                )
            {
                // Uses the filter directly rather than the banner presenter, and a null result
                // counts as accepted. A point taken here skips the distance and time criteria of
                // EvaluatePosition.
                var result = _positionFilter.Filter(lastPoint)
                    ?? GnssPositionFilterResult.Accepted;

                if (result.Rejected)
                    return;
                OnCaptureCriteriaMet(lastPoint);
            }
        }
        finally
        {
            _session?.Dispose();
            _bannerPresenter?.Dispose();
        }
    }

    protected virtual async Task OnStart()
    {
        try
        {
            _session?.Dispose();
            Map.ClearAllSelectedItems();
            if (Map.AutomatedCaptureSettings.SavedMethod != CaptureMethod.Manual)
            { 
                _session = await GeoLocator.TryStartCaptureSession().ConfigureAwait(false);

                var bannerPresenter = new GnssPositionFilterBannerPresenter(_positionFilter);
                _bannerPresenter = bannerPresenter;

                // The local bannerPresenter is captured, so each subscription filters through the
                // presenter made for its own session even after the field is replaced.
                _session.PositionCaptured.Subscribe(p => HandleReceivedPosition(p, bannerPresenter));
            }
            else
            {
                Logger.LogDebug("Started manual capture mode");
            }

            await Map.RaiseCenterOnGps().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Throw everything away in the event of failure.
            Logger.LogError(ex, "Failed to start capture session");
            // Any failure puts the button back to unselected and hides the capture settings.
            IsSelected = false;
            Map.ShowAutomatedCaptureSettings = false;
            _session?.Dispose();
            _bannerPresenter?.Dispose();
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            _bannerPresenter?.Dispose();
            _session?.Dispose();
        }
    }

    private void HandleReceivedPosition(GnssPosition position, IGnssPositionFilter filter)
    {
        if (position == null)
            return;

        var result = filter.Filter(position) ?? GnssPositionFilterResult.Accepted;

        if (result.Rejected)
            return;

        EvaluatePosition(position);
    }

    private void EvaluatePosition(GnssPosition position)
    {
        if (position == null)
            return;

        // A position whose X and Y are both exactly zero is ignored, as is one with a NaN
        // coordinate.
        if (Math.Abs(position.X) < double.Epsilon && Math.Abs(position.Y) < double.Epsilon)
            return;

        if (double.IsNaN(position.X) || double.IsNaN(position.Y))
            return;

        // Compares against the latest captured GNSS point that has a receive time or a timestamp;
        // when there is none, the point skips all spacing checks.
        var lastPoint = Parent.CapturedPointsSource.Items.OfType<GnssPosition>().LastOrDefault(p => p.ReceiveTime.HasValue || p.TimeStamp.HasValue);

        if (lastPoint is not null)
        {
            //points were too close delta was zero, skip them
            if (Math.Abs(lastPoint.Latitude - position.Latitude) < double.Epsilon
                && Math.Abs(lastPoint.Longitude - position.Longitude) < double.Epsilon)
            {
                return;
            }

            var settings = Parent.Map?.AutomatedCaptureSettings;

            if (settings is not null)
            {
                if (settings.SavedMethod != CaptureMethod.Manual)
                {
                    //filter by distance
                    if (Settings.SavedDistance.HasValue
                        && settings.SavedMethod != CaptureMethod.Time
                        && lastPoint.DistanceTo(position) < Settings.SavedDistance.GetValueOrDefault())
                    {
                        return;
                    }

                    //filter by sample period
                    if (Settings.SavedSeconds.HasValue
                        && settings.SavedMethod != CaptureMethod.Distance
                        && (position.TimeStamp - lastPoint.TimeStamp)?.TotalSeconds < Settings.SavedSeconds)
                    {
                        // When the timestamps differ the point is dropped; when they are equal it
                        // is dropped too, with a warning if its coordinates differ.
                        if (position.TimeStamp != lastPoint.TimeStamp)
                        {
                            return;
                        }


                        if (!position.Latitude.Equals(lastPoint.Latitude) || !position.Longitude.Equals(lastPoint.Longitude))
                        {
                            Logger.LogWarning($"Timestamp matches {position.TimeStamp:HH:mm:ss.fff} but positions aren't equal");
                            return;
                        }

                        return;
                    }
                }
            }

        }

        //if the map is in manual mode do not add the point
        if (Map.IsManualCapture)
        {
            Logger.LogDebug("Point will not be added because manual capture enabled");
            return;
        }

        Logger.LogDebug($"Adding automated point capture {position}");
        OnCaptureCriteriaMet(position);
    }

    /// <summary>
    /// Subclasses can override this to change how an accepted position is stored.
    /// </summary>
    protected virtual void OnCaptureCriteriaMet(GnssPosition e)
    {
        Parent.AddCapturedPoint(e);
    }
}
