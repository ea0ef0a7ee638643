using System;
using System.Threading.Tasks;

namespace LorroMex.IO.Ports
{
    /// <summary>
    /// A serial port of the platform: opened with a receiver that gets every byte read, written
    /// to as bytes or text.
    /// </summary>
    public interface ISerialPort : IDisposable, IAsyncDisposable
    {
        string PortName { get; set; }

        int BaudRate { get; set; }

        bool IsOpen { get; }

        bool CDHolding { get; }

        bool BreakState { get; }

        event EventHandler<SerialPortChangedEventArgs> PortChanged;

        Task Enable(ISerialDataReceiver dataReceiver);

        Task Disable();

        Task Write(byte[] data);

        Task Write(string text);
    }
}
