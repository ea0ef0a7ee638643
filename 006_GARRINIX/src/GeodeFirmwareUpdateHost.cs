/*
 * Runs a firmware update on a Hemisphere receiver over its serial link. It pauses correction
 * polling, sends commands and text to reach the bootloader, then waits until the bootloader prompt
 * shows up in the ASCII text collected since construction. The nested YModemClient then sends the
 * file, after which more commands and text follow. The constructor subscribes to the receiver's
 * data provider, and every chunk it delivers is appended to a shared buffer under a lock. Update
 * clears and polls that buffer. Progress events combine the client's byte counts with the current
 * status text, and correction polling is restored in the finally block whenever it was on at the
 * start.
 */
using LorroMex;
using Galsanex.Model;

namespace GARRINIX;

using Devices;
using Devices.Commands;
using Devices.Hemisphere;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public class GeodeFirmwareUpdateHost : IDisposable
{
    /// <summary>
    /// Written on the data provider's event thread and read by Update, so every access holds a lock
    /// on this object.
    /// </summary>
    private readonly StringBuilder _receivedData;

    private readonly HemisphereReceiver? _receiver;

    /// <summary>
    /// Created anew by each Update and null before the first one, which is why Dispose checks it.
    /// </summary>
    private YModemClient _client;
    /// <summary>
    /// The last reported counts and status. Both UpdateStatus and OnProgressUpdated raise all three
    /// together, so each ProgressChanged event carries the full current state.
    /// </summary>
    private long _currentWork;
    private string _status;
    private long _totalWork;

    public GeodeFirmwareUpdateHost(HemisphereReceiver receiver)
    {
        _receivedData = new StringBuilder();
        _receiver = receiver;
        // The null-forgiving operator only silences the compiler. A receiver with no provider at
        // this point makes the constructor throw NullReferenceException.
        _receiver.DataProvider!.DataReceived += DataProviderOnDataReceived;
    }

    public void Dispose()
    {
        // A receiver disconnected since then holds no provider; the one it held was disposed.
        if (_receiver.DataProvider != null)
        {
            _receiver.DataProvider.DataReceived -= DataProviderOnDataReceived;
        }

        // The client subscribed itself to the serial provider in its constructor. Removing that
        // handler stops it queuing bytes once the host is disposed.
        if (_client != null)
        {
            _client.SerialConnection.DataReceived -= _client.OnDataReceived;
        }
    }

    public event EventHandler<ProgressEventArgs> ProgressChanged;

    private void DataProviderOnDataReceived(object? sender, GnssDataReceivedEventArgs e)
    {
        lock (_receivedData)
        {
            // Encoding.ASCII turns every byte above 0x7F into '?', which is harmless for the
            // plain-text prompt search below.
            _receivedData.Append(Encoding.ASCII.GetString(e.Data.ToArray()));
        }
    }

    public Task Update(string fileName)
    {
        // The full path is only logged; Update passes just its file-name part to the YModem
        // header.
        return Update(File.Open(fileName, FileMode.Open), fileName);
    }

    public async Task Update(Stream stream, string fileName)
    {
        // Captured before polling is disabled, so the finally block restores the state that was in
        // effect on entry.
        var correctionLoopEnabled = _receiver!.IsPollingCorrectionSource;
        _status = string.Empty;
        _currentWork = 0;
        _totalWork = 0;

        try
        {
            await _receiver.DisableCorrectionSourcePolling().ConfigureAwait(false);

            _receiver.Logger.Info("Beginning firmware update process with file " + fileName + ".");
            // A provider that is not a serial one fails here, before any bootloader command is
            // sent. The finally block still re-enables polling.
            _client = new YModemClient(
                _receiver.DataProvider as ISerialGnssDataProvider
                    ?? throw new ArgumentException("Receiver must be connected via USB or serial to perform a firmware update.")
            );

            _client.ProgressUpdated += OnProgressUpdated;

            UpdateStatus("Entering bootloader...");

            _receiver.Logger.Debug("Entering bootloader mode.");
            // Goes through the private SendCommand, which gives the receiver a factory that builds
            // a ReceiverCommandFailedException carrying the command.
            await SendCommand(new JOffCommand(true)).ConfigureAwait(false);

            await SendCommand(new JConnCommand("PortU", "PortA")).ConfigureAwait(false);

            await Task.Delay(250);

            // Clearing before the next command means only text received from now on can satisfy
            // the prompt check below.
            lock (_receivedData)
            {
                _receivedData.Clear();
            }

            await _receiver.DataProvider.SendCommand("at+ab invalidateapplication\r\n").ConfigureAwait(false);

            var timer = Stopwatch.StartNew();
            var inBootloader = false;

            // Checks the collected text every 250 ms for up to 6 seconds, about 24 checks, and
            // stops as soon as the prompt appears.
            while (timer.ElapsedMilliseconds < 6000)
            {
                lock (_receivedData)
                {
                    inBootloader = _receivedData.ToString().Contains("Download Application Image");
                }

                if (inBootloader)
                {
                    break;
                }

                await Task.Delay(250);
            }

            if (!inBootloader)
            {
                throw new Exception("Failed to enter bootloader mode.");
            }

            // Sends the text "1" in reply to the prompt, then pauses 250 ms before the YModem
            // header packet goes out.
            await _receiver.DataProvider.SendCommand("1").ConfigureAwait(false);

            await Task.Delay(250);

            _receiver.Logger.Debug("Beginning file transfer.");
            UpdateStatus("Transferring binary....");
            // SendFile waits for an ACK on every packet. A timeout or too many rejections throws
            // IOException, which is logged and rethrown by the catch below.
            await _client.SendFile(stream, Path.GetFileName(fileName));

            _receiver.Logger.Debug("Firmware binary transferred correctly.");
            UpdateStatus("Cleaning up...");
            // After the transfer, "A" and then "2" are sent with a 250 ms pause between them,
            // followed by a JConnCommand with no arguments.
            await _receiver.DataProvider.SendCommand("A").ConfigureAwait(false);

            await Task.Delay(250).ConfigureAwait(false);

            await _receiver.DataProvider.SendCommand("2").ConfigureAwait(false);
            await SendCommand(new JConnCommand()).ConfigureAwait(false);

            _receiver.Logger.Info("Firmware update completed successfully.");
            UpdateStatus("Done.");
        }
        catch (Exception e)
        {
            _receiver.Logger.Error("Error occurred during firmware update process.", e);

            // A bare throw keeps the original stack trace. The finally block runs after it either
            // way.
            throw;
        }
        finally
        {
            if (correctionLoopEnabled)
            {
                await _receiver.EnableCorrectionSourcePolling().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The client's event carries only counts. This stores them and re-raises them with the host's
    /// current status text.
    /// </summary>
    private void OnProgressUpdated(object sender, ProgressEventArgs e)
    {
        _currentWork = e.CurrentWork;
        _totalWork = e.TotalWork;

        ProgressChanged?.Invoke(this, new ProgressEventArgs(_currentWork, _totalWork, _status));
    }

    private async Task SendCommand(HemisphereAsciiCommand command)
    {
        await _receiver.SendCommand(
            command,
            (c, e) => new ReceiverCommandFailedException("Failed to send command", e, command));
    }

    private void UpdateStatus(string status)
    {
        _status = status;
        ProgressChanged?.Invoke(this, new ProgressEventArgs(_currentWork, _totalWork, _status));
    }

    /// <summary>
    /// YModem sender. It first sends a 128-byte block 0 holding the file name and size, then
    /// 1024-byte blocks numbered from 1, then EOT. Each packet is resent up to 10 times until the
    /// reply byte is ACK. Incoming bytes are queued by OnDataReceived and taken by ReadByte.
    /// </summary>
    public class YModemClient
    {
        private readonly AutoResetEvent _dataReceived;

        private readonly ConcurrentQueue<byte> _inData;

        private const byte SOH = 1;
        private const byte STX = 2;
        private const byte EOT = 4;
        private const byte ACK = 6;
        private const byte NACK = 21;
        public int ReadTimeout { get; set; } = 10000;

        public YModemClient(ISerialGnssDataProvider serialConnection)
        {
            SerialConnection = serialConnection;
            SerialConnection.DataReceived += OnDataReceived;
            _dataReceived = new AutoResetEvent(false);
            _inData = new ConcurrentQueue<byte>();
        }

        public ISerialGnssDataProvider SerialConnection { get; }

        public event EventHandler<ProgressEventArgs>? ProgressUpdated;

        /// <summary>
        /// Uses a 133-byte layout: SOH, block 0, its complement 0xFF, 128 data bytes, then a 2-byte
        /// CRC. The data holds the name, a NUL, the size in decimal ASCII, a NUL, and zeros after
        /// that. For "fw.bin" and 70000 this gives "fw.bin\0" then "70000\0". The name plus size
        /// plus two NULs must fit in 128 bytes, or the copy or the index throws.
        /// </summary>
        private static byte[] BuildInitialPacket(string fileName, int length)
        {
            var packet = new byte[133];

            packet[0] = SOH;
            packet[1] = 0x00;
            packet[2] = 0xFF;

            var nameBytes = Encoding.ASCII.GetBytes(fileName);
            Array.Copy(nameBytes, 0, packet, 3, nameBytes.Length);
            packet[3 + nameBytes.Length] = 0x00;

            var sizeBytes = Encoding.ASCII.GetBytes(length.ToString());
            Array.Copy(sizeBytes, 0, packet, 4 + nameBytes.Length, sizeBytes.Length);
            packet[4 + nameBytes.Length + sizeBytes.Length] = 0x00;

            // The CRC covers only the 128 data bytes and is stored high byte first.
            var crc = CalculateCRC(packet.Skip(3).Take(128));
            packet[131] = (byte)(crc >> 8);
            packet[132] = (byte)(crc & 255);

            return packet;
        }

        /// <summary>
        /// Uses a 1029-byte layout: STX, block, complement, 1024 data bytes, then CRC. The cast
        /// keeps the low 8 bits, so block 256 is sent as 0, and block 1 has the complement 0xFE.
        /// Data shorter than 1024 bytes is padded with 0x1A. Data longer than 1024 bytes makes
        /// Array.Copy throw.
        /// </summary>
        private static byte[] BuildPacket(int block, byte[] data)
        {
            var packet = new byte[1029];

            packet[0] = STX;
            packet[1] = (byte)block;
            packet[2] = (byte)~block;
            Array.Copy(data, 0, packet, 3, data.Length);

            for (var i = 3 + data.Length; i < packet.Length - 2; i++)
            {
                packet[i] = 0x1A;
            }

            var crc = CalculateCRC(packet.Skip(3).Take(1024));
            packet[1027] = (byte)(crc >> 8);
            packet[1028] = (byte)(crc & 255);

            return packet;
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021 (4129), starting from 0. UpdateCRC shifts data bits in
        /// from the bottom, so two zero bytes are pushed through at the end to flush the last 16
        /// bits into the result.
        /// </summary>
        private static ushort CalculateCRC(IEnumerable<byte> data)
        {
            var crc = data.Aggregate(0, UpdateCRC);

            crc = UpdateCRC(crc, 0x00);
            crc = UpdateCRC(crc, 0x00);

            return (ushort)crc;
        }

        /// <summary>
        /// Runs on the provider's event thread. The concurrent queue lets ReadByte take bytes from
        /// another thread without a lock.
        /// </summary>
        internal void OnDataReceived(object sender, GnssDataReceivedEventArgs e)
        {
            var span = e.Data.Span;
            for (var i = 0; i < span.Length; i++)
            {
                var b = span[i];
                _inData.Enqueue(b);
            }

            _dataReceived.Set();
        }

        /// <summary>
        /// Returns a byte at once if one is queued. Otherwise it checks 100 more times, 100 ms
        /// apart, giving up after about 10 seconds with an IOException.
        /// </summary>
        private async Task<byte> ReadByte()
        {
            if (_inData.TryDequeue(out var value))
            {
                return value;
            }

            for (var i = 0; i < 100; i++)
            {
                if (_inData.TryDequeue(out value))
                {
                    return value;
                }

                await Task.Delay(100);
            }

            throw new IOException("Read operation failed.");
        }

        private async Task SendEOT()
        {
            var buffer = new byte[] { EOT };

            await SendPacket(buffer);
        }

        public async Task SendFile(Stream stream, string name)
        {
            // Counts only the bytes from the current position to the end. The int cast assumes the
            // remainder fits in an int.
            var length = (int)(stream.Length - stream.Position);
            var initialPacket = BuildInitialPacket(name, length);

            await SendPacket(initialPacket);

            var data = new byte[1024];
            var block = 1;

            while (stream.Position < stream.Length)
            {
                // A read may return fewer than 1024 bytes. Take(read) keeps stale bytes from the
                // previous block out of the packet, and BuildPacket pads the shortfall.
                var read = await stream.ReadAsync(data, 0, 1024);
                var packet = BuildPacket(block, data.Take(read).ToArray());
                await SendPacket(packet);

                // Reports block times 1024, capped at the length. A 2500-byte file reports 1024,
                // 2048, then 2500.
                ProgressUpdated?.Invoke(this, new ProgressEventArgs(Math.Min(length, block * 1024), length));

                block++;
            }

            await SendEOT();
        }

        public Task SendFile(string fileName) => SendFile(File.OpenRead(fileName), Path.GetFileName(fileName));

        /// <summary>
        /// Draining the queue first keeps bytes left from earlier traffic from being read as this
        /// packet's reply. A reply other than ACK uses up one of the 10 attempts. A read timeout
        /// throws at once without a retry.
        /// </summary>
        private async Task SendPacket(byte[] packet)
        {
            // Empty In Data than send
            while (_inData.TryDequeue(out var received)) { };
            var attempts = 0;
            while (attempts < 10)
            {
                await SerialConnection.SendCommand(packet).ConfigureAwait(false);

                var value = await ReadByte();
                if (value == ACK)
                    return;

                attempts++;
            }

            throw new IOException("Remote did not acknowledge packet within the number of retry attempts.");
        }

        /// <summary>
        /// Pushes the byte in most significant bit first. The 256 marker bit reaches bit 16 after
        /// eight shifts, which ends the loop. Whenever the CRC overflows into bit 16 it is XORed
        /// with the polynomial, and the final mask keeps the low 16 bits.
        /// </summary>
        private static int UpdateCRC(int crc, byte b)
        {
            var i = b | 256;
            do
            {
                crc <<= 1;
                i <<= 1;

                if ((i & 256) != 0)
                {
                    crc += 1;
                }

                if ((crc & 65536) != 0)
                {
                    crc ^= 4129;
                }
            } while ((i & 65536) == 0);

            return crc & 65535;
        }
    }
}
