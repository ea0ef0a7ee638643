/*
 * Polls the SBAS settings with an empty payload. The reply is decoded into the enabled bit, usage,
 * tracking limit and two scan-mode bitmasks, and the set bits are expanded into a list of PRN
 * numbers that also decides AutoScan.
 */
using System.Collections.Generic;

using LorroMex;
using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    public class PollSbasCommand : ConfigureUbloxCommand
    {
        public PollSbasCommand()
            : base(UbloxM8MessageIdentification.CfgSbasPollRequest, new byte[0], "POLL-SBAS")
        {
            CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        }

        public uint? ScanMode1 { get; private set; }
        public byte? ScanMode2 { get; private set; }
        public int? MaxSBASTracking { get; private set; }
        public bool? AutoScan { get; private set; }
        public ICollection<int> ScannedPrns { get; private set; }
        public SbasUsage? Usage { get; private set; }
        public bool? Enabled { get; private set; }

        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            if (receivedPayload == null || receivedPayload.Count < 8)
                return false;
            
            // Only bit 0 of the first byte is taken as the enabled flag.
            Enabled = receivedPayload[0].IsBitSet(0);
            Usage = (SbasUsage)receivedPayload[1];
            MaxSBASTracking = receivedPayload[2];

            var prnIndex = new List<int>();

            //scan mode 2 has PRN 152(bit0) through 158(bit6)
            //start 152
            var currentPrn = 152;

            ScanMode2 = receivedPayload[3];

            // Bit i of byte 3 adds PRN 152 + i and bit 7 is never examined, so 0x05 adds 152 and
            // 154.
            for (var i = 0; i < 7; i++)
            {
                if (ScanMode2.Value.IsBitSet(i))
                {
                    prnIndex.Add(currentPrn);
                }

                currentPrn++;
            }

            // Bytes 4 to 7 are read little-endian, and bit i adds PRN 120 + i, covering 120 to
            // 151. Bytes 0x01, 0x00, 0x00, 0x80 set bits 0 and 31 and add 120 and 151.
            ScanMode1 = EndianAwareBitConverter.ToUInt32(receivedPayload.ToArray(), 4,  Endianness.LittleEndian);
            currentPrn = 120;

            for (var i = 0; i < 32; i++)
            {
                var bitFlag = ((ScanMode1.Value >> i) & 1) == 1;
                if (bitFlag)
                {
                    prnIndex.Add(currentPrn);
                }
                currentPrn++;
            }

            // if scan 1 and 2 are 0 we are in auto scan mode, otherwise if we have scanned any prns we are in manual scan mode
            if ((ScanMode1 == 0) && (receivedPayload[3] == 0))
            {
                AutoScan = true;
            }
            else if (prnIndex.Count > 0)
            {
                // Neither branch runs when ScanMode1 is 0 and byte 3 has only bit 7 set, because
                // no PRN is added; AutoScan then keeps its previous value.
                AutoScan = false;
            }

            // PRNs from ScanMode2 come first, then those from ScanMode1, so the list is not in
            // numeric order.
            ScannedPrns = prnIndex;

            return true;
        }
    }
}
