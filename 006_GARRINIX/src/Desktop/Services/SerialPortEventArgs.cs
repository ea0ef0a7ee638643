using System;
using System.IO.Ports;

namespace GARRINIX.Desktop.Services
{
    /// <summary>
    /// A serial port reported a line error (framing, overrun, parity, ...).
    /// </summary>
    public class SerialPortErrorReceivedEventArgs : EventArgs
    {
        public SerialPortErrorReceivedEventArgs(SerialError eventType)
        {
            EventType = eventType;
        }

        public SerialError EventType { get; }
    }

    /// <summary>
    /// A control line of a serial port changed (carrier detect, ring, break, ...).
    /// </summary>
    public class SerialPortPinChangedEventArgs : EventArgs
    {
        public SerialPortPinChangedEventArgs(SerialPinChange eventType)
        {
            EventType = eventType;
        }

        public SerialPinChange EventType { get; }
    }
}
