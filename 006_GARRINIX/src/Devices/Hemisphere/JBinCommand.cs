/*
 * Requests Hemisphere binary messages and, in its Handler form, decodes the binary frames that
 * arrive on the receiver stream. A Handler instance sends nothing: OnSend only records the
 * receiver. After that, each incoming character passes through ProcessChar into a state machine.
 * It matches the $BIN prefix, reads the header to learn the frame length, copies the bytes into a
 * pooled buffer, and checks the trailing carriage return and line feed. Each finished frame is
 * decoded on a worker task, which parses Bin1 position data or passes other message IDs to the
 * receiver, then returns the buffer to the pool.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// The JbinCommand class allows you to request proprietary binary messages from the receiver, usually in periodic form.
    /// Computers are typically better at handling binary messages,
    /// for this reason binary messages can help you get quicker response.
    /// </summary>
    /// <remarks>The command requires a GPS-4210, GPS-6210, GPS-5210</remarks>
    internal class JBinCommand : HemispherePortAwareCommand
    {
        /// <summary>
        /// Provisional frame length used until the header is read. It is larger than
        /// HeaderParseLength, so the index reaches the header check before any end-of-frame test.
        /// </summary>
        private const int MinDataLength = 16;
        /// <summary>
        /// Header fields are decoded once this many bytes are buffered, one more than the header
        /// itself needs.
        /// </summary>
        private const int HeaderParseLength = 5;
        private const int HeaderSize = 4;
        private const int ChecksumSize = 2;
        private const int BinaryReceiveBufferSize = 512;
        /// <summary>
        /// Upper bound for header, payload and checksum together. Longer frames are rejected before
        /// they can overrun the 512-byte rented buffer.
        /// </summary>
        private const int MaxDataLength = 358;

        /// <summary>
        /// Next write position in the rented buffer; it is reset to zero at each frame start and
        /// frame end.
        /// </summary>
        private int _bufferIndex;
        /// <summary>
        /// Total bytes expected for the current frame, header and checksum included.
        /// </summary>
        private int _dataLength;
        private HemisphereReceiver? _receiver;
        /// <summary>
        /// Owned by the parser while a frame is being read, then handed to the worker task, which
        /// disposes it. It is null between frames.
        /// </summary>
        private IMemoryOwner<byte>? _buffer;
        /// <summary>
        /// Serializes ProcessChar calls so that only one character at a time advances the shared
        /// parse state and buffer.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// The states follow the frame layout: '$', 'B', 'I', 'N', then the header and payload
        /// bytes, then the carriage return and line feed.
        /// </summary>
        public enum BinaryParseState
        {
            AwaitStartOfSequence = 0,
            B = 1,
            I = 2,
            N = 3,
            Data = 4,
            LineFeed = 5
        }

        public JBinCommand(HemisphereBinaryMessages message, ReceiverUpdateRates rate)
            : base("JBIN" + (int) message, $"$JBIN,{(int) message},{rate.AsHemisphereString()}\r\n")
        {
            Rate = rate;
            Message = message;
            // With Handler, no request is sent. The instance only decodes incoming binary frames, so
            // no reply timeout is set.
            if (message == HemisphereBinaryMessages.Handler)
            {
                Timeout = TimeSpan.Zero;
            }
            else
            {
                // A request instance expects the receiver's bare acknowledgement.
                FixedResponse = "$>\r\n";
            }
        }

        public HemisphereBinaryMessages Message { get; }
        public BinaryParseState BinaryState { get; protected set; }

        /// <summary>
        /// Builds one command text per port by appending that port's name to the base command.
        /// </summary>
        public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
        {
            var result = new Dictionary<Port, string>();
            result.Add(Port.PORTA, AppendPortToCommand(command, Port.PORTA, false));
            result.Add(Port.PORTB, AppendPortToCommand(command, Port.PORTB, false));
            result.Add(Port.PORTU, AppendPortToCommand(command, Port.PORTU, false));
            return result;
        }

        protected internal override async Task OnSend(IGnssReceiver receiver, bool originatesAtConfiguration)
        {
            if (Message == HemisphereBinaryMessages.Handler)
            {
                receiver.Logger.Info("Configured hemisphere binary handler");
                // This reference lets decoded frames reach HandleBinaryPositionData and
                // OnUnhandledBinaryDataReceived. Frames decoded before it is set are dropped.
                _receiver = (HemisphereReceiver) receiver;
            }
            else
            {
                await base.OnSend(receiver, originatesAtConfiguration).ConfigureAwait(false);
            }
        }

        public override ParseResult TryParse(ReceiverReplyArgs args)
        {
            if (Message != HemisphereBinaryMessages.Handler)
            {
                return base.TryParse(args);
            }

            // For a Handler, the base result is remapped. A finished frame is reported as handled
            // and the parser is reset for the next frame. A failure is logged, reported as
            // Unhandled and also reset.
            var result = base.TryParse(args);
            if (result == ParseResult.Complete)
            {
                result = ParseResult.Handled;
                ResetState();
            }
            else if (result == ParseResult.CompleteWithRemainder)
            {
                result = ParseResult.PartiallyHandled;
                ResetState();
            }
            else if (result == ParseResult.Failed || result == ParseResult.FailedCommandId)
            {
                args.Logger.Warn("Failed parsing binary data");
                result = ParseResult.Unhandled;
                ResetState();
            }

            return result;
        }

        /// <summary>
        /// Returns both the base parse state and the binary state machine to their starting point.
        /// </summary>
        private void ResetState(bool clearResponseData = true)
        {
            State = ParseState.None;
            if (clearResponseData)
            {
                ResponseData.Clear();
            }

            BinaryState = BinaryParseState.AwaitStartOfSequence;
        }

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            if (Message != HemisphereBinaryMessages.Handler)
            {
                return base.ProcessChar(ch, args);
            }

            // The timing includes the wait for the lock, so a warning above 10 ms can come from
            // contention as well as from parsing.
            var sw = Stopwatch.StartNew();
            try
            {
                lock (_gate)
                {
                    return HandleBinaryData(ch, args);
                }
            }
            finally
            {
                if (sw.ElapsedMilliseconds > 10)
                {
                    args.Logger.WarnFormatted("It took {0} ms to process {1} at state {2}", sw.ElapsedMilliseconds, ch, BinaryState);
                }
            }
        }

        private ParseResult HandleBinaryData(char ch, ReceiverReplyArgs args)
        {
            switch (BinaryState)
            {
                // Characters outside a frame are left Unhandled.
                case BinaryParseState.AwaitStartOfSequence:
                    if (ch == '$')
                    {
                        ResponseData.Add(ch);
                        BinaryState = BinaryParseState.B;
                        return ParseResult.Handled;
                    }

                    return ParseResult.Unhandled;
                case BinaryParseState.B:
                    if (ch == 'B')
                    {
                        ResponseData.Add(ch);
                        BinaryState = BinaryParseState.I;
                        return ParseResult.Handled;
                    }

                    // A mismatch after '$' sends the parser back to looking for a new '$'.
                    BinaryState = BinaryParseState.AwaitStartOfSequence;
                    return ParseResult.FailedCommandId;
                case BinaryParseState.I:
                    if (ch == 'I')
                    {
                        ResponseData.Add(ch);
                        BinaryState = BinaryParseState.N;
                        return ParseResult.Handled;
                    }

                    BinaryState = BinaryParseState.AwaitStartOfSequence;
                    return ParseResult.FailedCommandId;
                case BinaryParseState.N:
                    if (ch == 'N')
                    {
                        // The prefix text is not kept. The payload goes into a fresh 512-byte
                        // pooled buffer, and the expected length stays at MinDataLength until the
                        // header is read.
                        ResponseData.Clear();
                        BinaryState = BinaryParseState.Data;
                        _buffer = MemoryPool<byte>.Shared.Rent(BinaryReceiveBufferSize);
                        _bufferIndex = 0;
                        _dataLength = MinDataLength;
                        return ParseResult.Handled;
                    }

                    args.Logger.WarnFormatted("Failed parsing binary response on character '{0}'", ch);
                    BinaryState = BinaryParseState.AwaitStartOfSequence;
                    return ParseResult.FailedCommandId;
                case BinaryParseState.Data:
                    // Reaching the expected length means this character is the one after the
                    // frame, which should be a carriage return. The frame is dispatched either
                    // way; a wrong byte only logs and returns to scanning.
                    if (_bufferIndex == _dataLength)
                    {
                        if (ch != '\r')
                        {
                            args.Logger.WarnFormatted("Completed binary data at length {0} but the following byte was not a carriage return but was {1:X2} ({2}) ARGS: {3}", _dataLength, (byte) ch, ch, args);
                            BinaryState = BinaryParseState.AwaitStartOfSequence;
                        }
                        else
                        {
                            BinaryState = BinaryParseState.LineFeed;
                        }

                        // Locals are captured so the worker task keeps its own buffer and length
                        // after the fields are cleared for the next frame.
                        var localBuffer = _buffer!;
                        var dataLength = _dataLength;
                        Task.Run(() =>
                        {
                            try
                            {
                                HandleBinaryData(localBuffer.Memory.Span.Slice(0, dataLength), args.Logger);
                            }
                            catch (Exception ex)
                            {
                                args.Logger.Error("An error occurred while handling binary data", ex);
                            }
                            finally
                            {
                                localBuffer.Dispose();
                            }
                        }).DoNotAwait(null, false);
                        // Ownership has passed to the task, which disposes the buffer, so the
                        // parser must not touch it again.
                        _buffer = null;
                        _bufferIndex = 0;
                        return ParseResult.Handled;
                    }
                    else
                    {
                        var dataBuffer = _buffer!.Memory.Span;
                        dataBuffer[_bufferIndex++] = (byte) ch;
                        // With 5 bytes buffered, bytes 0-1 give the message ID and bytes 2-3 give
                        // the payload length. For example, a payload length of 52 gives 52 + 4 + 2
                        // = 58 total bytes.
                        if (_bufferIndex == HeaderParseLength)
                        {
                            var header = new BinaryMessageHeader
                            {
                                ID = BitConverterCompat.ToUInt16(_buffer.Memory.Span, 0),
                                DataLength = BitConverterCompat.ToUInt16(_buffer.Memory.Span, 2)
                            };

                            _dataLength = header.DataLength + HeaderSize + ChecksumSize;
                            // For example, a payload length of 400 gives 406, which is over 358,
                            // so the frame is dropped and the parser resets.
                            if (_dataLength > MaxDataLength)
                            {
                                args.Logger.WarnFormatted("Binary message ID {0} reported an invalid data length {1}", header.ID, header.DataLength);
                                ResetState();
                                return ParseResult.FailedCommandId;
                            }
                        }

                        return ParseResult.Handled;
                    }
                case BinaryParseState.LineFeed:
                    BinaryState = BinaryParseState.AwaitStartOfSequence;
                    // The state resets before the check, so a wrong terminator still leaves the
                    // parser ready for the next frame. The frame itself has already been
                    // dispatched.
                    if (ch != '\n')
                    {
                        args.Logger.WarnFormatted("Completed binary packet but the ending byte was not a line feed but was {1:X2} ({2}) ARGS: {3}", _dataLength, (byte) ch, ch, args);
                        return ParseResult.Unhandled;
                    }

                    return ParseResult.Handled;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            logger.WarnFormatted("JBIN parsed a field {0}", fieldData);
            return true;
        }

        /// <summary>
        /// Runs on the worker task, outside the parse lock. It re-reads the header from the frame
        /// and rejects the frame if the byte count differs from the payload length plus the header
        /// and checksum sizes.
        /// </summary>
        protected void HandleBinaryData(ReadOnlySpan<byte> data, ILogger logger)
        {
            var hdr = new BinaryMessageHeader
            {
                ID = BitConverterCompat.ToUInt16(data, 0),
                DataLength = BitConverterCompat.ToUInt16(data, 2)
            };

            var messageTypeID = (HemisphereBinaryMessages) hdr.ID;
            if (data.Length != hdr.DataLength + HeaderSize + ChecksumSize)
            {
                logger.WarnFormatted("Expected data length {1} but received {2} bytes: [{0}]", BitConverterCompat.ToString(data, 0), hdr.DataLength, data.Length - HeaderSize - ChecksumSize);
                return;
            }

            // The slice passed on holds the payload followed by its two checksum bytes; the
            // checksum is not verified here.
            var messageData = data.Slice(HeaderSize, hdr.DataLength + ChecksumSize);
            switch (messageTypeID)
            {
                case HemisphereBinaryMessages.Bin1:
                    HandleBinary1MessageData(messageData, logger);
                    break;
                default:
                    // Message IDs other than Bin1 go to the receiver with the full frame, header
                    // included. Nothing happens if OnSend has not set the receiver.
                    _receiver?.OnUnhandledBinaryDataReceived(hdr, data);
                    break;
            }
        }

        private void HandleBinary1MessageData(ReadOnlySpan<byte> messageData, ILogger logger)
        {
            // The fields read below end at offset 52. The 54-byte minimum also covers the two
            // checksum bytes that follow them.
            if (messageData.Length < 54)
            {
                logger.WarnFormatted("Failed to parse binary 1 message data {0}", BitConverterCompat.ToString(messageData, 0));
                return;
            }

            // The offsets follow the Bin1 payload layout: single-byte fields at 0 and 1, then
            // 16-bit, 64-bit and 32-bit values packed without gaps.
            var messageBin1 = new Binary1Message
            {
                AgeOfDifferential = messageData[0],
                NumberOfSatellites = messageData[1],
                GpsWeek = BitConverterCompat.ToUInt16(messageData, 2),
                GpsTimeOfWeek = BitConverterCompat.ToDouble(messageData, 4),
                Latitude = BitConverterCompat.ToDouble(messageData, 12),
                Longitude = BitConverterCompat.ToDouble(messageData, 20),
                Height = BitConverterCompat.ToSingle(messageData, 28),
                VelocityNorth = BitConverterCompat.ToSingle(messageData, 32),
                VelocityEast = BitConverterCompat.ToSingle(messageData, 36),
                VelocityUp = BitConverterCompat.ToSingle(messageData, 40),
                StandardDeviationOfResiduals = BitConverterCompat.ToSingle(messageData, 44),
                NavMode = BitConverterCompat.ToUInt16(messageData, 48),
                LongAgeOfDifferential = BitConverterCompat.ToUInt16(messageData, 50)
            };

            // GetCurrentElapsed is read here, on the worker task, after decoding rather than when
            // the frame arrived.
            _receiver?.HandleBinaryPositionData(messageBin1, GetCurrentElapsed(), messageData);
        }
    }
}
