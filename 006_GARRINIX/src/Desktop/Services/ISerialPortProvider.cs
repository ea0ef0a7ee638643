using System.Collections.Generic;
using LorroMex.IO.Ports;

namespace GARRINIX.Desktop.Services
{
    /// <summary>
    /// Hands out serial ports of one kind and lists the port names the machine has.
    /// </summary>
    public interface ISerialPortProvider
    {
        /// <summary>
        /// A new, closed port; its PortName is set before it is enabled.
        /// </summary>
        ISerialPort GetPort(bool useTraditionalEvents = false);

        IEnumerable<string> GetPortNames();
    }
}
