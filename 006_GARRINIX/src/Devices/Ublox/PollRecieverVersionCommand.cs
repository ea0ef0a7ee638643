/*
 * Requests the receiver's version report, using class byte 0x0A rather than the configuration
 * base. The reply is split into a 30-byte software string, a 10-byte hardware string and zero or
 * more 30-byte extension strings. The extension strings are then searched for a module entry that
 * classifies the receiver. ResetReceiverConfiguration uses that classification to choose its
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    public class PollRecieverVersionCommand : UbloxCommand
    {
        public const int MonVerMsgId = 0x04;

        public PollRecieverVersionCommand()
            : base("MON-VER", 
                0x0A, 
                MonVerMsgId,
                0x0000,
                new byte[] { })
        {
            // Only a reply with the matching id is awaited, with no separate acknowledgement, and
            // the timeout is three seconds.
            CommandAcknowledgementReplyType = UbloxResponse.MatchedCommandId;
            Timeout = TimeSpan.FromMilliseconds(3000);
        }

        public string SoftwareVersion { get; set; }

        public string HardwareVersion { get; set; }

        public string[] ExtentionData { get; set; }

        public UbloxReceiverType ReceiverType { get; set; }

        protected override bool OnPayloadReceived(List<byte> receivedPayload, ILogger logger)
        {
            // The reply must be 40 bytes plus a whole number of 30-byte records. For example, 100
            // bytes gives (100 - 40) / 30 = 2 extension strings, while 85 bytes is rejected.
            if (receivedPayload == null || receivedPayload.Count < 40 || (receivedPayload.Count - 40) % 30 != 0)
            {
                return false;
            }

            // determine the number of extended fields of 30 bytes each
            int noExtendData = (receivedPayload.Count - 40) / 30;

            // parse the software and hardware versions
            string sw = ExtractString(receivedPayload, 0, 30);
            string hw = ExtractString(receivedPayload, 30, 10);

            string[] extendData = new string[noExtendData];

            for (int i = 0; i < extendData.Length; i++)
            {
                // Extension string i starts at 40 + 30 * i, so the second one occupies bytes 70 to
                // 99.
                extendData[i] = ExtractString(receivedPayload, 40 + (30 * i), 30);
            }

            this.SoftwareVersion = sw;
            this.HardwareVersion = hw;
            this.ExtentionData = extendData;

            this.ReceiverType = GetReceiverType(extendData);

            logger.InfoFormatted("Receiver type: {0} SWVer: {1} HWVer: {2}", this.ReceiverType, this.SoftwareVersion, this.HardwareVersion);
            return true;
        }

        private static string ExtractString(IEnumerable<byte> data, int startIndex, int length)
        {
            // Each byte becomes the char with the same code, and NUL padding is trimmed from both
            // ends. Skip and Take stop at the list's end, so a range past the end gives a shorter
            // string rather than throwing.
            return new string(data.Skip(startIndex).Take(length).Select(c => (char)c).ToArray()).Trim('\0');
        }

        private static UbloxReceiverType GetReceiverType(string[] extentionData)
        {
            // Only the first extension string starting with MOD is examined. M8N is checked before
            // M8T, and any other text, or no such string, gives Unknown.
            var modStrings = extentionData.Where(n => n.StartsWith("MOD")).ToArray();

            if (!modStrings.Any())
            {
                return UbloxReceiverType.Unknown;
            }

            var modString = modStrings.First();

            if (modString.Contains("M8N"))
            {
                return UbloxReceiverType.M8N;
            }

            if (modString.Contains("M8T"))
            {
                return UbloxReceiverType.M8T;
            }

            return UbloxReceiverType.Unknown;
        }
    }
}
