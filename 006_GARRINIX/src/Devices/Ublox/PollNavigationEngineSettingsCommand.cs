/*
 * Polls the navigation engine settings with an empty payload and decodes the reply by its leading
 * 16-bit mask. Each flag of the mask enum is tested in turn. Only set flags whose case reads a
 * field fill the nullable properties, so fields whose bit is clear stay as they were. Several
 * flags are recognised but nothing is stored for them.
 */
using System;
using System.Collections.Generic;
using LorroMex;
using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    public class PollNavigationEngineSettingsCommand : ConfigureUbloxCommand
    {
        public const byte CfgNav5 = 0x24;

        public PollNavigationEngineSettingsCommand()
            : base(CfgNav5, new byte[0], "POLL-NAV5")
        {
            CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        }
        
        public UbloxPlatform? DynModel { get; set; }
        public PositionFixingMode? FixMode { get; set; }
        public sbyte? MinElevation { get; set; }
        public ushort? StaticHoldDistance { get; private set; }
        public byte? StaticHoldThreshold{ get; private set; }

        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            // The reply must hold 36 bytes before any field is read; the highest offset read below
            // is 29.
            if (receivedPayload.Count < 36)
                return false;

            // The mask is the little-endian unsigned 16-bit value in bytes 0 and 1, so bytes 0x05,
            // 0x00 give 0x0005.
            var mask = (Nav5Bitfield)EndianAwareBitConverter.ToUInt16(receivedPayload.ToArray(), 0,  Endianness.LittleEndian);

            // Mask bits with no enum member are ignored. A set enum member with no case of its own
            // reaches default and throws, so a member added to the enum needs a case here.
            foreach (var item in Enum.GetValues(typeof(Nav5Bitfield)))
            {
                var bit = (Nav5Bitfield)item;
                if (!mask.HasFlag(bit)) 
                    continue;

                switch (bit)
                {
                    case Nav5Bitfield.DrLim:
                        // do nothing
                        break;
                    case Nav5Bitfield.PosMask:
                        break;
                    case Nav5Bitfield.TimeMask:
                        break;
                    case Nav5Bitfield.DgpsMask:
                        break;
                    case Nav5Bitfield.CnoThreshold:
                        break;
                    case Nav5Bitfield.Utc:
                        break;

                    case Nav5Bitfield.DynModel:
                        DynModel = (UbloxPlatform)receivedPayload[2];
                        break;
                    case Nav5Bitfield.MinEl:
                        // The elevation byte is a signed field, so it is reinterpreted as sbyte
                        // and values above 127 wrap to negative elevations.
                        MinElevation = unchecked((sbyte)receivedPayload[12]);
                        break;
                    case Nav5Bitfield.PosFixMode:
                        // Dynamic model comes from byte 2 and fix mode from byte 3, each cast
                        // directly to its enum with no range check.
                        FixMode = (PositionFixingMode)receivedPayload[3];
                        break;
                    // The static hold threshold is the byte at offset 22, and the distance is the
                    // little-endian 16-bit value at offsets 28 and 29.
                    case Nav5Bitfield.StaticHoldMask:
                        StaticHoldThreshold = receivedPayload[22];
                        StaticHoldDistance = EndianAwareBitConverter.ToUInt16(receivedPayload.ToArray(), 28, Endianness.LittleEndian);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(); 
                }
            }

            return true;
        }
    }
}
