/*
 * Extension methods that turn an IGeoLocator's position and listening events into Rx observables,
 * and that open location sessions on it. The session helpers use the locator's own session
 * provider when it implements one. Otherwise they wrap the locator in a passthrough session.
 * StartAveraging builds on the capture-session path.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GARRINIX.Positioning;

namespace GARRINIX.Devices
{
    public static class GeoLocatorExtensions
    {
        public static IObservable<GnssPosition> ObservePosition(this IGeoLocator locator)
        {
            // The StartWith value is read once, when this method is called, not on each
            // subscription, so a later subscriber first sees the position as it was at call time.
            return Observable.FromEventPattern<GnssPositionReceivedEventArgs>(
                    h => locator.PositionChanged += h,
                    h => locator.PositionChanged -= h)
                .Select(a => a.EventArgs.Position)
                .StartWith(locator.LastReceivedPosition!);
        }

        public static IObservable<bool> ObserveIsListening(this IGeoLocator locator)
        {
            // IsListening is re-read from the locator on every event rather than taken from the
            // event args, and DistinctUntilChanged then drops events that leave the value
            // unchanged.
            return Observable.FromEventPattern(
                    h => locator.IsListeningChanged += h,
                    h => locator.IsListeningChanged -= h)
                .Select(_ => locator.IsListening)
                .StartWith(locator.IsListening)
                .DistinctUntilChanged();
        }

        public static async Task<GnssPositionAverager> StartAveraging(this IGeoLocator geoLocator, IGnssPositionFilter? filter = null)
        {
            var session = await geoLocator.TryStartCaptureSession().ConfigureAwait(false);
            return new GnssPositionAverager(session, filter);
        }

        public static async Task<IGeoLocationSession> TryStartCaptureSession(this IGeoLocator geoLocator)
        {
            return geoLocator is IGeoLocationSessionProvider sessionProvider
                ? await sessionProvider.StartCaptureSession().ConfigureAwait(false)
                : new PassthroughGeoLocationSession(geoLocator);
        }

        public static async Task<IGeoLocationSession> TryStartNavigationSession(this IGeoLocator geoLocator)
        {
            return geoLocator is IGeoLocationSessionProvider sessionProvider
                ? await sessionProvider.StartNavigationSession().ConfigureAwait(false)
                : new PassthroughGeoLocationSession(geoLocator);
        }
    }
}
