/*
 * Carries one batch of data received from the receiver, either as text or as bytes, to the command
 * parsers. Elapsed adds a running timer to the receive offset, so the value keeps growing while
 * the args are passed along. A parser that consumes only part of the batch collects the rest in
 * UnhandledData. UpdateToUnhandledData then swaps that rest in as the new BinaryData and clears
 * Handled, so the remainder can be offered again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LorroMex.Logging;

namespace GARRINIX.Devices.Commands
{
    public class ReceiverReplyArgs : EventArgs, IDisposable
    {
        /// <summary>
        /// This is set only by the byte constructor and is disposed together with these args.
        /// </summary>
        private readonly GnssDataReceivedEventArgs _dataReceivedEventArgs;
        private readonly System.Diagnostics.Stopwatch _timer = System.Diagnostics.Stopwatch.StartNew();
        private string _decodedData;
        private string _binaryString;
        /// <summary>
        /// Records how long before construction the data arrived; UpdateToUnhandledData only ever
        /// raises it.
        /// </summary>
        private TimeSpan _receiveTimeOffset;

        /// <summary>   Gets the unhandled data.</summary>
        ///
        /// <value>
        /// The unhandled data.
        /// </value>
        public List<byte> UnhandledData { get; } = new List<byte>();

        /// <summary>
        /// BinaryData stays empty here, so parsers convert AsciiData to bytes themselves.
        /// </summary>
        public ReceiverReplyArgs(string asciiData, TimeSpan receiveTime, ILogger logger)
        {
            AsciiData = asciiData;
            Logger = logger;
            IsAsciiData = true;
            _receiveTimeOffset = receiveTime;
            ReceiveTime = DateTime.UtcNow.Subtract(receiveTime);
        }

        public ReceiverReplyArgs(GnssDataReceivedEventArgs dataReceivedEventArgs, ILogger logger)
        {
            _dataReceivedEventArgs = dataReceivedEventArgs;
            Logger = logger;
            BinaryData = _dataReceivedEventArgs.Data;
            _receiveTimeOffset = _dataReceivedEventArgs.ReceiveTimeElapsed;
            ReceiveTime = DateTime.UtcNow.Subtract(_receiveTimeOffset);
        }

        /// <summary>   Gets the has data.</summary>
        ///
        /// <value>
        /// The has data.
        /// </value>
        public bool IsAsciiData { get; }

        /// <summary>   Gets the text data.</summary>
        ///
        /// <value>
        /// The text data.
        /// </value>
        public string AsciiData { get; }

        /// <summary>   Gets the logger.</summary>
        ///
        /// <value>
        /// The logger.
        /// </value>
        public ILogger Logger { get; }

        /// <summary>   Gets information describing the data.</summary>
        ///
        /// <value>
        /// Information describing the data.
        /// </value>
        public Memory<byte> BinaryData { get; private set; }

        /// <summary>   Gets or sets a value indicating whether the handled.</summary>
        ///
        /// <value>
        ///   <c>true</c> if this instance is handled, <c>false</c> if not.
        /// </value>
        public bool Handled { get; set; }

        public DateTime ReceiveTime { get; }

        /// <summary>
        /// Example: received 40 ms before construction, read 10 ms later, this gives 50 ms.
        /// </summary>
        public TimeSpan Elapsed => _timer.Elapsed.Add(_receiveTimeOffset);

        public string GetDecodedData()
        {
            // The result is cached. Bytes are decoded as UTF-8 when present, and otherwise the
            // text is returned; UpdateToUnhandledData clears the cache.
            return _decodedData ??= BinaryData.IsEmpty ? AsciiData : Encoding.UTF8.GetString(BinaryData.ToArray(), 0, BinaryData.Length);

        }

        public override string ToString()
        {
            // This shares the cache with GetDecodedData; the text path stores trimmed text there.
            if (_decodedData != null)
            {
                return _decodedData;
            }

            if (IsAsciiData && AsciiData != null)
            {
                return _decodedData = AsciiData.Trim();
            }

            if (!BinaryData.IsEmpty)
            {
                if (_binaryString != null)
                {
                    return _binaryString;
                }

                // Byte data is shown in hex, limited to the first 20 bytes plus a marker, and
                // cached.
                if (BinaryData.Length < 20)
                {
                    return _binaryString = BitConverter.ToString(BinaryData.ToArray());
                }

                return _binaryString = BitConverter.ToString(BinaryData.ToArray(), 0, 20) + "...[TRUNCATED]";
            }

            return string.Empty;
        }

        public void UpdateToUnhandledData()
        {
            // The copy lets UnhandledData be cleared and reused. Clearing Handled matters because
            // TryParse refuses args that are marked handled.
            BinaryData = UnhandledData.ToArray();
            UnhandledData.Clear();
            Handled = false;
            _decodedData = null;
        }

        public void UpdateToUnhandledData(TimeSpan timeSpan)
        {
            // The receive offset never moves back, so Elapsed does not shrink after the update.
            if (timeSpan  > _receiveTimeOffset)
            {
                _receiveTimeOffset = timeSpan;
            }
            
            UpdateToUnhandledData();
        }
        public void Dispose()
        {
            _dataReceivedEventArgs?.Dispose();
        }
    }
}
