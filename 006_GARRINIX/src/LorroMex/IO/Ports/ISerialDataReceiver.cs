using System;

namespace LorroMex.IO.Ports
{
    /// <summary>
    /// Takes the bytes a serial port reads. The span is only valid during the call.
    /// </summary>
    public interface ISerialDataReceiver
    {
        void ReceiveData(Span<byte> data);
    }
}
