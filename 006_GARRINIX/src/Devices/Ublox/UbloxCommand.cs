using System;
using System.Collections.Generic;
using GARRINIX.Devices.Commands;
using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// A UBX binary message: sync chars 0xB5 0x62, class, id, little-endian payload length, the
    /// payload and a two-byte Fletcher checksum over class to payload. The reply is read frame by
    /// frame; frames that are not meant for this command are passed on as unhandled data.
    /// </summary>
    public class UbloxCommand : ReceiverCommand
    {
        public const byte SyncChar1 = 0xB5;
        public const byte SyncChar2 = 0x62;
        public const byte AckClass = 0x05;
        public const byte AckAckId = 0x01;
        public const byte AckNakId = 0x00;

        private const int HeaderSize = 6;
        private const int ChecksumSize = 2;

        private byte[] _payload;
        private bool _payloadReceived;
        private bool _complete;

        /// <summary>
        /// What the receiver has to send back before the command counts as complete.
        /// </summary>
        public enum UbloxResponse
        {
            /// <summary>An ACK-ACK naming this class and id; ACK-NAK fails the command.</summary>
            StandardAcknowledgement,

            /// <summary>A message with this class and id, whose payload is handed to OnPayloadReceived.</summary>
            MatchedCommandId,

            /// <summary>A message with this class and id (a poll reply), then the ACK-ACK.</summary>
            CommandIdReplyAndStandardAcknowledgement
        }

        public UbloxCommand(string commandName, byte messageClass, byte messageId, ushort length, byte[] payload)
            : base(commandName, CreateFrame(messageClass, messageId, length, payload))
        {
            MessageClass = messageClass;
            MessageId = messageId;
            _payload = payload ?? Array.Empty<byte>();
            CommandAcknowledgementReplyType = UbloxResponse.MatchedCommandId;
        }

        public byte MessageClass { get; }

        public byte MessageId { get; }

        public UbloxResponse CommandAcknowledgementReplyType { get; protected set; }

        /// <summary>
        /// True after an ACK-ACK, false after an ACK-NAK, null while neither came.
        /// </summary>
        public bool? Acknowledged { get; private set; }

        /// <summary>
        /// Builds a whole UBX frame for the given class, id and payload.
        /// </summary>
        public static byte[] CreateFrame(byte messageClass, byte messageId, ushort length, byte[] payload)
        {
            payload = payload ?? Array.Empty<byte>();
            var frame = new byte[HeaderSize + payload.Length + ChecksumSize];
            frame[0] = SyncChar1;
            frame[1] = SyncChar2;
            frame[2] = messageClass;
            frame[3] = messageId;
            Array.Copy(EndianAwareBitConverter.GetBytes(length, Endianness.LittleEndian), 0, frame, 4, 2);
            Array.Copy(payload, 0, frame, HeaderSize, payload.Length);

            var (ckA, ckB) = CalculateChecksum(frame, 2, HeaderSize - 2 + payload.Length);
            frame[frame.Length - 2] = ckA;
            frame[frame.Length - 1] = ckB;
            return frame;
        }

        /// <summary>
        /// The 8-bit Fletcher checksum of the UBX protocol.
        /// </summary>
        public static (byte ckA, byte ckB) CalculateChecksum(IReadOnlyList<byte> data, int offset, int count)
        {
            byte ckA = 0, ckB = 0;
            for (int i = offset; i < offset + count; i++)
            {
                ckA = (byte)(ckA + data[i]);
                ckB = (byte)(ckB + ckA);
            }

            return (ckA, ckB);
        }

        /// <summary>
        /// A copy of the payload the command sends.
        /// </summary>
        protected byte[] GetPayload() => (byte[])_payload.Clone();

        /// <summary>
        /// Replaces the payload and rebuilds the frame that is sent.
        /// </summary>
        protected void UpdatePayload(byte[] payload)
        {
            _payload = payload ?? Array.Empty<byte>();
            UpdateCommand(CreateFrame(MessageClass, MessageId, (ushort)_payload.Length, _payload));
        }

        /// <summary>
        /// Called with the payload of the reply that carries this command's class and id. Return
        /// false to reject the reply.
        /// </summary>
        protected virtual bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            return true;
        }

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            if (_complete)
            {
                return ParseResult.CompleteWithRemainder;
            }

            byte b = (byte)ch;
            int index = ResponseData.Count;

            if (index == 0)
            {
                if (b != SyncChar1) return ParseResult.Unhandled;
                ResponseData.Add(ch);
                return ParseResult.Handled;
            }

            if (index == 1 && b != SyncChar2)
            {
                return ParseResult.FailedCommandId;
            }

            // The frame is complete with its last checksum byte.
            if (index >= HeaderSize && index == HeaderSize + GetFrameLength() + ChecksumSize - 1)
            {
                ResponseData.Add(ch);
                return OnFrameReceived(args);
            }

            ResponseData.Add(ch);
            return ParseResult.Handled;
        }

        private int GetFrameLength() => ResponseData[4] | (ResponseData[5] << 8);

        private ParseResult OnFrameReceived(ReceiverReplyArgs args)
        {
            var frame = new byte[ResponseData.Count];
            for (int i = 0; i < frame.Length; i++) frame[i] = (byte)ResponseData[i];

            int length = GetFrameLength();
            var (ckA, ckB) = CalculateChecksum(frame, 2, HeaderSize - 2 + length);
            byte messageClass = frame[2];
            byte messageId = frame[3];
            var payload = new List<byte>(length);
            for (int i = 0; i < length; i++) payload.Add(frame[HeaderSize + i]);

            bool isAck = messageClass == AckClass && length >= 2 && payload[0] == MessageClass && payload[1] == MessageId;
            bool isReply = messageClass == MessageClass && messageId == MessageId
                           && CommandAcknowledgementReplyType != UbloxResponse.StandardAcknowledgement;

            if (ckA != frame[frame.Length - 2] || ckB != frame[frame.Length - 1] || !isAck && !isReply)
            {
                // Not a frame for this command: give the bytes back.
                ResponseData.RemoveAt(ResponseData.Count - 1);
                if (ckA != frame[frame.Length - 2] || ckB != frame[frame.Length - 1])
                    args.Logger?.WarnFormatted("{0} received a UBX frame with a bad checksum", this);
                return ParseResult.FailedCommandId;
            }

            ResponseData.Clear();
            ResponseIndex = 0;

            if (isAck)
            {
                if (messageId == AckNakId)
                {
                    Acknowledged = false;
                    args.Logger?.WarnFormatted("{0} was not acknowledged by the receiver", this);
                    return ParseResult.Failed;
                }

                if (messageId != AckAckId) return ParseResult.Failed;
                Acknowledged = true;
            }
            else
            {
                if (!OnPayloadReceived(payload, args.Logger))
                {
                    return ParseResult.Failed;
                }

                _payloadReceived = true;
            }

            switch (CommandAcknowledgementReplyType)
            {
                case UbloxResponse.StandardAcknowledgement:
                    _complete = Acknowledged == true;
                    break;
                case UbloxResponse.MatchedCommandId:
                    _complete = _payloadReceived;
                    break;
                default:
                    _complete = Acknowledged == true && _payloadReceived;
                    break;
            }

            return _complete ? ParseResult.Complete : ParseResult.Handled;
        }
    }
}
