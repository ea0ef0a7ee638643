using System;

namespace LorroMex.IO.Ports
{
    public enum SerialPortChangedEventType
    {
        Enabled,
        Disabled
    }

    /// <summary>
    /// A serial port was opened or closed; IsError tells a close caused by a port fault.
    /// </summary>
    public class SerialPortChangedEventArgs : EventArgs
    {
        public SerialPortChangedEventArgs(ISerialPort port, SerialPortChangedEventType changeType, bool isError)
        {
            Port = port;
            ChangeType = changeType;
            IsError = isError;
        }

        public ISerialPort Port { get; }

        public SerialPortChangedEventType ChangeType { get; }

        public bool IsError { get; }
    }
}
