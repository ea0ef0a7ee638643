/*
 * Builds the CFG-GNSS configuration command from a channel count and a list of per-constellation
 * blocks. Each block is an immutable value copied field by field into the payload.
 */
using System.Collections.Generic;
using GARRINIX.Devices.Ublox.Ubx;

// ReSharper disable once CheckNamespace

namespace GARRINIX.Devices.Ublox
{
	//CFG-GNSS (0x06 0x3E)
	public struct GnssSystemConfigBlock
	{
		/// <summary>
		/// Takes the GNSS id as a raw byte and stores it as a GnssConstellations value.
		/// </summary>
		public GnssSystemConfigBlock(byte gnssId, byte reservedTrackingChannels, byte maxTrackingChannels,
			bool enable, byte sigCfgMask) : this()
		{
			GnssId = (GnssConstellations) gnssId;
			ReservedTrackingChannels = reservedTrackingChannels;
			MaxTrackingChannels = maxTrackingChannels;
			Enable = enable;
			SigCfgMask = sigCfgMask;
		}

		public GnssConstellations GnssId { get; }
		public byte ReservedTrackingChannels { get; }
		public byte MaxTrackingChannels { get; }
		public bool Enable { get; }
		public byte SigCfgMask { get; }
	}

	public class GnssSystemConfigurationCommand : ConfigureUbloxCommand
	{
		public const byte CfgGnssId = 0x3E;

		public GnssSystemConfigurationCommand(byte numTrkChUse, params GnssSystemConfigBlock[] configBlocks) : base(CfgGnssId, CreatePayload(numTrkChUse, configBlocks), "CFG-GNSS")
		{
			CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
		}

		/// <summary>
		/// Writes a 4-byte header followed by 8 bytes per block. Example: two blocks give 4 + 16 =
		/// 20 bytes, with 2 in the fourth byte.
		/// </summary>
		private static byte[] CreatePayload(byte numTrkChUse, GnssSystemConfigBlock[] configBlocks)
        {
	        var result = new List<byte>();
	        // The header is a zero byte, numTrkChUse written twice, then the block count cast to
	        // byte.
	        result.Add(0);
	        result.Add(numTrkChUse);
            result.Add(numTrkChUse);
            result.Add((byte) configBlocks.Length);

	        foreach (GnssSystemConfigBlock configBlock in configBlocks)
	        {
		        result.Add((byte) configBlock.GnssId);
		        result.Add(configBlock.ReservedTrackingChannels);
		        result.Add(configBlock.MaxTrackingChannels);
                // Per block: id, reserved channels, maximum channels, zero, then enable as 1 or 0,
                // zero, mask, zero.
                result.Add(0);
		        result.Add((byte) (configBlock.Enable ? 1 : 0));
                result.Add(0);
		        result.Add(configBlock.SigCfgMask);
                result.Add(0);
	        }

	        return result.ToArray();
        }
    }
}
