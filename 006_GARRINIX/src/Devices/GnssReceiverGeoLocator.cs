/*
 * Adapts one IGnssReceiver to the GeoLocatorBase model. Every position event from the receiver is
 * passed to SetCurrentPosition, IsListening mirrors the receiver's connection state, and starting
 * or stopping listening enables or disables the receiver. GetPositionAsync waits for the next
 * single position event, turning the receiver on for that read if it was off. Disposal unhooks the
 * handlers and also disposes the receiver, so this locator owns it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Positioning;

namespace GARRINIX.Devices
{
    public sealed class GnssReceiverGeoLocator : GeoLocatorBase, IGnssReceiverGeoLocator
    {
        public GnssReceiverGeoLocator(IGnssReceiver receiver)
        {
            Receiver = receiver;
            Receiver.GnssPositionReceived += WhenPositionReceived;
            receiver.IsConnectedChanged += WhenIsConnectedChanged;
            // Sets IsListening from the current connection state, since the change event only
            // reports later changes.
            UpdateIsListening();
        }

        protected override void Dispose(bool disposing)
        {
            // Only explicit disposal unhooks and disposes the receiver; the finalizer path does
            // nothing.
            if (!disposing) return;

            Receiver.GnssPositionReceived -= WhenPositionReceived;
            Receiver.IsConnectedChanged -= WhenIsConnectedChanged;
            Receiver.TryDispose();
        }

        public override string ProviderName => Receiver.ReceiverName;

        public override async Task<GnssPosition> GetPositionAsync(
            TimeSpan? timeout = null,
            CancellationToken? cancellationToken = null)
        {
            var actualToken = CancellationToken.None;
            CancellationTokenSource timeoutTokenSource = null;
            CancellationTokenSource combinedTokenSource = null;

            // With neither a timeout nor a token the wait is unbounded on CancellationToken.None,
            // and with one of them that token is used. With both, a linked source fires on
            // whichever comes first, so a 5 s timeout ends the wait at 5 s even if the caller
            // never cancels.
            if (timeout.HasValue)
            {
                timeoutTokenSource = new CancellationTokenSource(timeout.Value);
                actualToken = timeoutTokenSource.Token;
            }

            if (cancellationToken.HasValue)
            {
                if (timeoutTokenSource != null)
                {
                    combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                            timeoutTokenSource.Token,
                            cancellationToken.Value);
                    actualToken = combinedTokenSource.Token;
                }
                else
                    actualToken = cancellationToken.Value;
            }

            // Continuations run asynchronously, so the awaiting code does not execute inline on
            // the thread raising the receiver's position event.
            var completion = new TaskCompletionSource<GnssPosition>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            void WhenPositionChanged(object sender, GnssPositionReceivedEventArgs args)
            {
                // TrySetResult keeps only the first position; later events, or one racing with
                // cancellation, are ignored.
                completion.TrySetResult(args.Position);
            }

            var stopListening = false;

            try
            {
                using (actualToken.Register(() => completion.TrySetCanceled(actualToken)))
                {
                    // Subscribed before listening starts, so a position raised while the receiver
                    // is being enabled is not missed.
                    Receiver.GnssPositionReceived += WhenPositionChanged;

                    if (!IsListening)
                    {
                        // Remembers whether this call is the one turning the receiver on, so the
                        // finally block turns it off again.
                        stopListening = !Receiver.IsEnabled;
                        // StartListeningAsync here does not use the interval and distance
                        // arguments.
                        await StartListeningAsync(TimeSpan.FromSeconds(1), 0).ConfigureAwait(false);
                    }

                    return await completion.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                Receiver.GnssPositionReceived -= WhenPositionChanged;
                timeoutTokenSource?.Dispose();
                combinedTokenSource?.Dispose();

                if (stopListening)
                    await StopListeningAsync().ConfigureAwait(false);
            }
        }

        public override async Task<bool> StartListeningAsync(
            TimeSpan minimumTime,
            double minimumDistance,
            CancellationToken? cancellationToken = null)
        {
            if (!Receiver.IsEnabled)
                await Receiver.Enable(cancellationToken).ConfigureAwait(false);

            // IsListening is taken from IsConnected, while the return value reports IsEnabled.
            UpdateIsListening();

            return Receiver.IsEnabled;
        }

        public override async Task<bool> StopListeningAsync()
        {
            // Disable is called whether or not the receiver is enabled; success means the receiver
            // is no longer enabled.
            await Receiver.Disable().ConfigureAwait(false);

            UpdateIsListening();

            return !Receiver.IsEnabled;
        }

        public IGnssReceiver Receiver { get; }

        public IGnssDataProvider DataProvider => Receiver.DataProvider;

        public INmeaProcessor NmeaProcessor => Receiver.NmeaProcessor;

        protected override async ValueTask DisposeAsyncInternal()
        {
            if (Receiver == null) return;

            Receiver.GnssPositionReceived -= WhenPositionReceived;
            Receiver.IsConnectedChanged -= WhenIsConnectedChanged;

            await Receiver.DisposeAsync();

            IsListening = false;
        }

        private void WhenIsConnectedChanged(object sender, EventArgs e)
        {
            UpdateIsListening();
        }

        private void UpdateIsListening()
        {
            IsListening = Receiver.IsConnected;
        }

        private void WhenPositionReceived(object sender, GnssPositionReceivedEventArgs e)
        {
            SetCurrentPosition(e);
        }
    }
}
