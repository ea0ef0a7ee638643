using GARRINIX.Devices.Commands;
using GARRINIX.Ntrip;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using System;
using System.Threading;
using System.Threading.Tasks;
using GARRINIX.Devices.Configurations;
using LorroMex.Logging;

namespace GARRINIX.Devices
{
    public interface IGnssReceiverHost: IAsyncDisposable
    {
        IGnssReceiver Current { get; }
        /// <summary>
        /// The registered receiver types in detection order, with their device name hints.
        /// </summary>
        System.Collections.Generic.IReadOnlyList<GnssReceiverRegistration> RegisteredReceivers { get; }
        /// <summary>
        /// T selects the receiver implementation to use with the given provider.
        /// </summary>
        Task<bool> Connect<T>(IGnssDataProvider provider) where T: IGnssReceiver;
        event EventHandler CurrentGnssDeviceChanged;
        /// <summary>
        /// When leaveEnabled is false, the provider may be left disabled after detection. The hint
        /// is optional and can be null.
        /// </summary>
        Task<IGnssReceiver> DetectReceiverType(IGnssDataProvider provider, bool leaveEnabled = false, 
			string receiverTypeHint = null, CancellationToken? cancellationToken = null);
        /// <summary>
        /// This returns null, not an empty list, when there are no results for the provider.
        /// </summary>
        System.Collections.Generic.IList<DetectionResult>? GetDetectionResults(IGnssDataProvider dataProvider);
        event EventHandler<GnssDeviceErrorEventArgs> ReceiverError;
        /// <summary>
        /// Registration order matters: the appendToEnd overload controls whether the receiver goes
        /// at the end of the list.
        /// </summary>
        void RegisterReceiver<T>(string deviceNameHintRegex = null) where T : GnssReceiver;
		void RegisterReceiver<T>(bool appendToEnd, string deviceNameHintRegex = null) where T : GnssReceiver;
        /// <summary>
        /// This replaces the data source that later detection and connection use.
        /// </summary>
        void UpdateDataProvider(IGnssDataProvider dataProvider);
    }

    /// <summary>
    /// This combines NMEA device processing and configuration management in one type.
    /// </summary>
    public interface IGnssReceiver : INmeaGnssDevice, IConfigurationManager
    {
        bool IsConnected { get; }
        event EventHandler IsConnectedChanged;
        ILogger Logger { get; }
        /// <summary>
        /// The int argument is the new baud rate.
        /// </summary>
        event EventHandler<int> BaudRateChanged;
        event EventHandler<ReceiverCommand> CommandTimeout;
        event EventHandler<GnssProcessedDataEventArgs> DataProcessed;
        /// <summary>
        /// Processor for NMEA data received from the receiver.
        /// </summary>
        INmeaProcessor NmeaProcessor { get; }
		/// <summary>
		/// Obsolete Regression too easy to lose track of.
		/// </summary>
		Task<DetectionResult> Detect(IGnssDataProvider dataProvider, CancellationToken? cancellationToken = null);

        /// <summary>
        /// Receiver's Model code, not FriendlyName, Internal Cached could be "Unknown"
        /// </summary>
        string ReceiverModel { get; }
        /// <summary>
        /// Friendly name of the app's receiver implementation (a business rule applied name.)
        /// This could unkown.
        /// </summary>
        string ReceiverName { get; }
        /// <summary>
        /// This is called before Save so that pending values can be prepared before they are
        /// written.
        /// </summary>
        void OnPreviewSave();
        Task Save(ISettingStore storage);
        Task<DeviceCommandResult> SendCommand(ReceiverCommand command);
        /// <summary>
        /// This overload sends raw text and returns no result, unlike the ReceiverCommand overload,
        /// which returns a DeviceCommandResult.
        /// </summary>
        Task SendCommand(string command);
        NtripController NtripController { get; }
        /// <summary>
        /// True once the receiver has registered the NTRIP configurations.
        /// </summary>
        bool SupportsNtrip { get; }
    }

    public interface IGnssPositionProcessor
    {
        /// <summary>
        /// These values come from the most recently processed data and may be stale.
        /// </summary>
        FixQuality FixQuality { get; }
        FixType FixType { get; }
        GnssPosition Position { get; }
        GnssPositionStatus Status { get; }
        GnssSatelliteInfo SatelliteInfo { get; }
        event EventHandler<GnssFixQualityChangedEventArgs> GnssFixQualityChanged;
        event EventHandler<GnssPositionReceivedEventArgs> GnssPositionReceived;
        event EventHandler<GnssPositionStatusChangedEventArgs> GnssPositionStatusChanged;
        event EventHandler<GnssSatelliteInfoReceivedEventArgs> GnssSatelliteInfoReceived;
        event EventHandler<GnssDeviceErrorEventArgs> Error;
    }

    /// <summary>
    /// A generic NMEA data processor/transform intereface. This is the higher order interface consumed by
    /// views to transform standard NMEA data for respective receiver types
    /// of which product names are freely given in development cycle and are subject to change..
    /// </summary>
    public interface INmeaProcessor : IGnssPositionProcessor
    {
        /// <summary>
        /// Raw received data is passed in here, and parsing it raises the events below.
        /// </summary>
        void ProcessRawNmeaData(GnssDataReceivedEventArgs e);

        event EventHandler<NmeaGgaStringEventArgs> GgaReceived;
        event EventHandler<AtlasDiagnosticInfoRecievedEventArgs> AtlasDiagnosticInfoReceived;
        event EventHandler<NmeaEventArgs> NmeaChecksumFailed;
        event EventHandler<NmeaEventArgs> NmeaParseFailed;
        event EventHandler<NmeaEventArgs> NmeaReceived;
        event EventHandler<BatteryInfoReceivedEventArgs> BatteryInfoReceived;
        /// <summary>
        /// The rate is estimated from incoming data, not read from configuration.
        /// </summary>
        ReceiverUpdateRates EstimatedUpdateRate { get; }
        /// <summary>
        /// The last battery report, or null before any arrived.
        /// </summary>
        BatteryInfo? LastBatteryInfo { get; }
        /// <summary>
        /// Time since data was last received; TimeSpan.MaxValue before any arrived.
        /// </summary>
        TimeSpan LastReceiveTime { get; }
    }

    /// <summary>
    /// An abstract or common device for a specific lower order type of IGnssDataisrovider 
    /// that processes NMEA correction data from that source. All GnssReceiver device types 
    /// provide correction (NTRIP) input (for NTRIP-capable technologies)
    /// </summary>
    public interface INtripDevice
    {    
        NtripController NtripController { get; }
    } 

    /// <summary>
    /// A generic device, not a positioning device but a platform capable of position (R2, Usb Gps Antenna)
    /// Hardware device to bring in position from a Device independent method. 
    /// (Bluetooth or Serial Port, WiFi could be next for Tblts--whatever the platform supports)
    /// May also have NTRIP correction capabilities.
    /// Enable and Disable Methods are part of this Interface to support suspending work from the device  service to allow
    /// for external aspects of the device to be worked on concurrently when trying to share the same port (USB->Serial)
    /// </summary>
    public interface IGnssDevice : IGnssPositionProcessor
    {
        /// <summary>
        /// IsEnabled reflects Enable and Disable, which suspend the device so its port can be
        /// shared.
        /// </summary>
        bool IsEnabled { get; } 
        Task Disable();
        Task Enable(CancellationToken? cancellationToken = null);
    }

    /// <summary>
    /// Position device based on raw NMEA data only, not InstrumentServices e.g; GnssDevices, so not client-stateful.
    /// This special device also serves as a non-state managed Nmea processor.   
    /// </summary>
    public interface INmeaGnssDevice : IGnssDevice, IGnssPositionProcessor, INmeaProcessor, IAsyncDisposable
    {
        /// <summary>
        /// This is the data source the device reads from.
        /// </summary>
        IGnssDataProvider DataProvider { get; }
    }
}
