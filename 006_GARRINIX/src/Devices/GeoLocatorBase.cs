using System;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Positioning;

namespace GARRINIX.Devices;

/// <inheritdoc />
public abstract class GeoLocatorBase : IGeoLocator
{
    private bool _isListening;

    #region Overrides of AsyncDisposable

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Async cleanup runs before the synchronous pass, which is called with false so managed
        // resources are not released twice.
        await DisposeAsyncInternal().ConfigureAwait(false);
        Dispose(false);
        GC.SuppressFinalize(this);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Release happens through the virtual overload, so subclasses must override Dispose(bool)
        // rather than this method.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion

    /// <inheritdoc />
    public bool IsListening
    {
        get => _isListening;
        protected set
        {
            // Subscribers are notified only when the value actually changes.
            if (_isListening == value) return;
            _isListening = value;
            IsListeningChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <inheritdoc />
    public event EventHandler IsListeningChanged;

    /// <inheritdoc />
    public GnssPosition LastReceivedPosition { get; private set; }

    public virtual Task<GnssPosition> GetLastKnownLocationAsync()
    {
        // The base version returns the last stored position, which is null until a first fix is
        // set.
        return Task.FromResult(LastReceivedPosition);
    }

    /// <inheritdoc />
    public abstract string ProviderName { get; }

    /// <inheritdoc />
    public abstract Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = null,
        CancellationToken? cancellationToken = null);

    /// <inheritdoc />
    public abstract Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance,
        CancellationToken? cancellationToken = null);

    /// <inheritdoc />
    public abstract Task<bool> StopListeningAsync();

    /// <inheritdoc />
    public event EventHandler<GnssPositionReceivedEventArgs> PositionChanged;

    /// <summary>
    /// Handles disposing of any managed or unmanaged resources
    /// </summary>
    /// <param name="disposing">Indicates that a managed resources should be disposed</param>
    protected virtual void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// Performs the actual disposal logic to ensure that disposing occurs in the correct order
    /// </summary>
    protected virtual ValueTask DisposeAsyncInternal()
    {
        return default;
    }

    /// <summary>
    /// Sets the <see cref="GeoLocatorBase.LastReceivedPosition"/> and fires the <see cref="PositionChanged" /> event
    /// </summary>
    /// <param name="position">The updated geolocation</param>
    protected void SetCurrentPosition(GnssPosition position)
    {
        // The position is stored before the event fires, so handlers that read
        // LastReceivedPosition see the new value.
        LastReceivedPosition = position;
        PositionChanged?.Invoke(this, new GnssPositionReceivedEventArgs(position));
    }
    /// <summary>
    /// Sets the <see cref="GeoLocatorBase.LastReceivedPosition"/> and fires the <see cref="PositionChanged" /> event
    /// </summary>
    /// <param name="args">The event arguments from the geo locator to set and update</param>
    protected void SetCurrentPosition(GnssPositionReceivedEventArgs args)
    {
        // The caller's args are passed through as they are, so any fields besides the position
        // reach the subscribers.
        LastReceivedPosition = args.Position;
        PositionChanged?.Invoke(this, args);
    }
}
