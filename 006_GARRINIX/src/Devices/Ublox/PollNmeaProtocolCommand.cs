/*
 * Polls the NMEA protocol settings with an empty payload. The fixed 12-byte part of the reply is
 * copied into nullable properties, and the version byte is translated into a System.Version when
 * it matches a known value. A reply of 14 or more bytes also supplies a two-character talker id.
 */
using System;
using System.Collections.Generic;
using LorroMex;
using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    public class PollNmeaProtocolCommand : ConfigureUbloxCommand
    {
        public const byte CfgNmea = 0x17;

        public PollNmeaProtocolCommand()
            : base(CfgNmea, new byte[0], "POLL-NMEA")
        {
            CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        }

        public byte? Filter { get; private set; }
        public Version NmeaVersion { get; private set; }
        public byte? NmeaVersionByte { get; private set; }
        public byte? MaxNumSv { get; private set; }
        public byte? Flags { get; private set; }
        public byte? GsvTalkerId { get; private set; }
        public byte? MainTalkerId { get; private set; }
        public byte? SvNumbering { get; private set; }
        public uint? GnssToFilter { get; private set; }
        public byte? Version { get; private set; }
        public char[] BdsTalkerId { get; private set; }

        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            if (receivedPayload.Count < 12) return false;

            Filter = receivedPayload[0];
            NmeaVersionByte = receivedPayload[1];

            // The raw byte is kept in NmeaVersionByte in every case. An unrecognised value matches
            // no case, so NmeaVersion keeps its earlier value, which is null on a fresh command.
            switch (receivedPayload[1])
            {
                case (byte) NmeaVersionEnum.V4_1:
                    NmeaVersion = new Version(4, 1);
                    break;
                case (byte) NmeaVersionEnum.V4_0:
                    NmeaVersion = new Version(4, 0);
                    break;
                case (byte) NmeaVersionEnum.V2_3:
                    NmeaVersion = new Version(2, 3);
                    break;
                case (byte) NmeaVersionEnum.V2_1:
                    NmeaVersion = new Version(2, 1);
                    break;
            }

            MaxNumSv = receivedPayload[2];
            Flags = receivedPayload[3];
            // Bytes 4 to 7 form a little-endian 32-bit value, so bytes 0x01, 0x00, 0x00, 0x00 give
            // 1.
            GnssToFilter = EndianAwareBitConverter.ToUInt32(receivedPayload.ToArray(), 4, Endianness.LittleEndian);
            SvNumbering = receivedPayload[8];
            MainTalkerId = receivedPayload[9];
            GsvTalkerId = receivedPayload[10];
            // This is the byte property at offset 11, separate from the System.Version held in
            // NmeaVersion.
            Version = receivedPayload[11];

            // Each byte becomes the char with the same code, with no text decoding. A 12- or
            // 13-byte reply leaves BdsTalkerId unchanged.
            if (receivedPayload.Count >= 14)
            {
                BdsTalkerId = new[]
                              {
                                  (char) receivedPayload[12],
                                  (char) receivedPayload[13]
                              };
            }
            return true;
        }
    }
}
