using System;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Positioning;
using Mvvm.Core.Notification;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Map;

/// <summary>
///     Decorates a GNSS position filter to automatically manage displaying or hiding a notification banner when
///     positions are rejected.  If the level of rejected positions exceeds <see cref="RejectionLimitBeforeDisplayingBanner"/>,
///     a banner will be displayed.
/// </summary>
public class GnssPositionFilterBannerPresenter :
    IDisposable, IGnssPositionFilter
{
    /// <summary>
    /// The banner appears on the sixth consecutive rejection, since the check is strictly greater
    /// than this value; a single accepted position resets the run.
    /// </summary>
    public const int RejectionLimitBeforeDisplayingBanner = 5;
    private readonly DataChannel<GnssPositionFilterResult> _channel;
    private readonly IGnssPositionFilter _filter;
    private BannerNotification? _banner;
    private int _rejectionCount;

    /// <summary>
    ///     Creates a presenter decorating the given filter.
    /// </summary>
    /// <param name="filter">The location filter to decorate.</param>
    public GnssPositionFilterBannerPresenter(IGnssPositionFilter filter)
    {
        _filter = filter;
        // At most ten results wait for the handler; when it falls behind, the oldest are dropped,
        // so Filter never blocks on banner work and the count may skip some results.
        _channel = DataChannel.CreateBoundedWithDropOldest<GnssPositionFilterResult>(10, HandleFilterResult);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The channel is disposed before the banner is dismissed so no queued result can show a
        // new banner after disposal.
        _channel.Dispose();

        _banner?.Dismiss();
    }

    /// <inheritdoc />
    public GnssPositionFilterResult Filter(GnssPosition position)
    {
        // The wrapped filter's result is returned unchanged; banner handling only observes it.
        GnssPositionFilterResult result = _filter.Filter(position);
        AddFilterResult(result);
        return result;
    }

    /// <summary>
    ///     Queues a filter result to be processed by this object's <see cref="_banner"/> management logic.
    /// </summary>
    /// <param name="result">The result to be added to the processing queue for banner display.</param>
    private void AddFilterResult(GnssPositionFilterResult result)
    {
        _channel.TryWrite(result);
    }

    /// <summary>
    ///     Contains the critical logic for management of the banner display.  If the rejection count exceeds
    ///     <see cref="RejectionLimitBeforeDisplayingBanner"/>, then a notification banner will be displayed, or updated if
    ///     one is already showing.  When the rejection count falls to zero, any showing banner will be dismissed.  <para/>
    ///
    ///     Runs on its own thread to allow UI elements to show and dispose the banner notifications.
    /// </summary>
    /// <param name="result">
    ///     The result of a filter execution.  Used to update the banner with the rejection rationale text, if shown.
    /// </param>
    private async Task HandleFilterResult(GnssPositionFilterResult result, CancellationToken cancellationToken)
    {
        // Results still queued when the channel is cancelled are ignored, leaving the count and
        // banner as they were.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Manage the count.
        if (result.Rejected)
        {
            // Counts consecutive rejections only; any accepted position clears the run below.
            _rejectionCount += 1;
        }
        else
        {
            _rejectionCount = 0;
        }

        // Determine whether to alter the notification state.
        if (_rejectionCount > RejectionLimitBeforeDisplayingBanner)
        {
            // It's time to show the banner notification.
            if (_banner is null)
            {
                // Remember old one to dismiss after showing new one.
                var oldBanner = _banner;
                // Awaited so that _banner holds the shown notification before its message is
                // compared below.
                _banner = await BannerNotification.ShowWarning(
                    result.RejectionRationale!,
                    action: NotificationAction.ForAction(ShowLocationSourceSettings, StringResources.ConfigureThreshold)
                );
                oldBanner?.Dismiss();
            }

            // If a banner is showing and the message changed, update it with the new message.
            if (!string.Equals(_banner.Message, result.RejectionRationale))
            {
                // Only sent when the text differs, so repeated identical rationales cause no
                // banner updates.
                _banner.Update(result.RejectionRationale, _banner.Caption);
            }
        }
        // When the rejection count falls to zero, dismiss any existing banner.
        else if (_banner is not null)
        {
            // Reached on the first accepted position, or whenever the run is at or below the limit
            // with a banner still set.
            _banner.Dismiss();
            _banner = null;
        }
    }

    private async Task ShowLocationSourceSettings()
    {
        // Shown from a pool thread so the banner action does not wait on the caller's context.
        await Task.Run(async () =>
        {
            LocationSourceSettingsMessage message = new();
            await message.Show();
        }).ConfigureAwait(false);
    }
}
