using GARRINIX.Positioning;
using System;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;

namespace GARRINIX.Devices
{
    /// <summary>
    /// LastReceivedPosition and GetLastKnownLocationAsync can both return no position before the
    /// first fix.
    /// </summary>
    public interface IGeoLocator
    {
        string ProviderName { get; }
        bool IsListening { get; }
        event EventHandler IsListeningChanged;

        /// <summary>
        /// Retrieves the last known location from the Operating System. This does not start the 
        /// process of querying the location source for position. This could be null if the OS is not able 
        /// to supply a last known location.
        /// </summary>
        Task<GnssPosition> GetLastKnownLocationAsync();
        /// <summary>
        /// Gets the last fix position that was determined from the receiver.
        /// This property has highest consideration for accuracy and freshness
        /// from all time sources. When location has last known location source
        /// deprecate all other sources for accuracy etc. but still use the lkl position 
        /// as the LastPosition before anything is resolved.
        /// </summary> 
        GnssPosition LastReceivedPosition { get; }
        /// <summary>
        /// When the timeout or token is null, the implementation chooses how long to wait.
        /// </summary>
        Task<GnssPosition> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? cancellationToken = null);
        /// <summary>
        /// Fires when position changed
        /// </summary>
        event EventHandler<GnssPositionReceivedEventArgs> PositionChanged;
        /// <summary>
        /// Start listening to changes in position with set distance and delay for updates
        /// </summary>
        /// <param name="minimumTime">Min. time (seconds)</param>
        /// <param name="minimumDistance">Min. distance (m)</param>
        /// <returns></returns>
        Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, CancellationToken? cancellationToken = null);

        /// <summary>
        /// Stops listening for changes in position
        /// </summary>
        /// <returns></returns>
        Task<bool> StopListeningAsync();
    }

    public interface INmeaGeoLocator : IGeoLocator
    {
        IGnssDataProvider DataProvider { get; }  
        INmeaProcessor NmeaProcessor { get; }
    }

    public interface IGnssReceiverGeoLocator : IGeoLocator
    {
        IGnssReceiver Receiver { get; }
    }

    public interface IPortInfoGeoLocator : IGeoLocator
    {
        SerialPortInfo PortInfo { get; }
    }

    public interface IMetaDataGeoLocator: IGeoLocator
    { 
        /// <summary>
        /// The dictionary is keyed by string, so callers must use exactly the same key names as the
        /// implementation.
        /// </summary>
        System.Collections.Generic.Dictionary<string, object> LastPositionMetaData { get; }    
    }

    public interface IGeolocationManager : IGeoLocator, IGeoLocationSessionProvider
    {
        /// <summary>
        /// Note: Could be null if all providers are disabled
        /// </summary>
        IGeoLocator CurrentProvider { get; }
        /// <summary>
        /// This is set when the user disconnects, so the connection can be told apart from one that
        /// was lost.
        /// </summary>
        bool IsUserDisconnect { get; set; }

        System.Collections.Generic.IReadOnlyList<IGeoLocator> LastDetectedProviders { get; }
        event EventHandler CurrentProviderChanged;

        /// <summary>
        /// The result is also stored in LastDetectedProviders.
        /// </summary>
        Task<System.Collections.Generic.IReadOnlyList<IGeoLocator>> DetectAvailableProviders(CancellationToken cancellationToken);

        Task EnableProvider(IGeoLocator locator);

        event EventHandler<ProviderEventArgs> ProviderDetected;
        event EventHandler<ProviderEventArgs> ProviderRemoved;
        event EventHandler<ProviderEventArgs> ProviderUpdated;
    }
}
