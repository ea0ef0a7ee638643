using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.IO.Ports;
using GARRINIX.Ntrip;

namespace GARRINIX.Devices
{
    //Devices can for now only be ISerialPort, but we can have different implementations of ISerialPort
    //based on what kind of platform is being used, might have differing RFCOMM Serial port for Windows
    //and a more robust Android.Ports.SerialPort for Java/Android.
    public interface IGnssDataProvider : IDisposable, IAsyncDisposable
    { 
        /// <summary>
        /// IsEnabledChanged fires when this value changes after Enable or Disable.
        /// </summary>
        bool IsEnabled { get; }
        event EventHandler<GnssDataReceivedEventArgs> DataReceived; 
        /// <summary>
        /// Only serial providers expose PulseEnabled to control this.
        /// </summary>
        event EventHandler PulseReceived;
        event EventHandler<GnssDeviceErrorEventArgs> Error;
        Task Disable();
        Task Enable(CancellationToken? cancellationToken = null);
        event EventHandler IsEnabledChanged;
        /// <summary>
        /// Both overloads send data to the receiver through this provider.
        /// </summary>
        Task SendCommand(string text);
        Task SendCommand(byte[] data);
    }

    public interface ISerialGnssDataProvider : IGnssDataProvider
    {
        ISerialPort SerialPort { get; }
        string PortName { get; set; }
        /// <summary>
        /// BaudRate must match the receiver's port setting, or the received data will not parse.
        /// </summary>
        int BaudRate { get; set; }
        bool PulseEnabled { get; set; }
        event EventHandler<SerialPortChangedEventArgs> SerialPortChanged;
        /// <summary>
        /// IsBluetooth is read-only, while PortName and BaudRate can be changed.
        /// </summary>
        bool IsBluetooth { get; }
    }

    /// <summary>
    /// Each value is the rate in hertz, except FiveSeconds, which is 55 and marks a five-second
    /// interval rather than 55 Hz.
    /// </summary>
    public enum ReceiverUpdateRates
    {
        Zero = 0,
        One = 1,
        Two = 2,
        Four = 4,
        Five = 5,
        Ten = 10,
        Twenty = 20,
        FiveSeconds = 55,
    }

    /// <summary>
    /// Used to cache any part of the UI (e.g; Settings App, control navigation) that is concerned
    /// with SBAS satellites that need to be selected.
    /// </summary>
    public enum SBAS
    {
        Auto,
        EGNOS,
        GAGAN,
        MSAS,
        SDCM,
        SouthPAN,
        WAAS,
        None
    }
}
