namespace GARRINIX.Positioning
{
    /// <summary>
    /// A serial port a receiver may sit behind, as found on the machine or remembered in settings.
    /// </summary>
    public class SerialPortInfo
    {
        /// <summary>
        /// The port to open, e.g. "COM3" or "/dev/ttyUSB0".
        /// </summary>
        public string PortName { get; set; }

        /// <summary>
        /// A stable id of the device behind the port (plug-and-play id or Bluetooth address).
        /// </summary>
        public string DeviceId { get; set; }

        public string DisplayName { get; set; }

        public bool? IsBluetoothSerial { get; set; }

        /// <summary>
        /// The baud rate a receiver answered at; null before detection, -1 when none answered.
        /// </summary>
        public int? DetectedBaudRate { get; set; }
    }
}
