using System;
using LorroMex;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Ublox
{
	/// <summary>
	/// Get/Set the settings for the generic navigation engine
	/// </summary>
	public class NavigationEngineSettingsCommand : ConfigureUbloxCommand
	{
		/// <summary>
		/// Short form for the common settings; every omitted value stays null, so its payload bytes
		/// stay zero and its mask bit stays clear.
		/// </summary>
		public NavigationEngineSettingsCommand(UbloxPlatform? dynModel = null,
											   PositionFixingMode? fixMode = null,
											   sbyte? minElevation = null,
											   byte? staticHoldThreshold = null,
											   ushort? staticHoldDistance = null)
			: base(PollNavigationEngineSettingsCommand.CfgNav5, new byte[36], "CFG-NAV5")
		{
			// Both constructors start from an all-zero 36-byte payload, so the mask begins empty
			// and each non-null setter below turns on only its own bit.
			CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
			DynModel = dynModel;
			FixMode = fixMode;
			MinElevation = minElevation;
			StaticHoldDistance = staticHoldDistance;
			StaticHoldThreshold = staticHoldThreshold;
		}

		/// <summary>
		/// Instantiate a new <see cref="NavigationEngineSettingsCommand"/>
		/// </summary>
		/// <param name="dynModel">Dynamic platform mode</param>
		/// <param name="fixMode">Preferred fix mode</param>
		/// <param name="fixedAltitude">Fixed altitude for 2D mode</param>
		/// <param name="fixedAltitudeVariation">Fixed altitude variance for 2D mode</param>
		/// <param name="minElevation">Minimum elevation for a GNSS satellitevto be used</param>
		/// <param name="pDop">Position dilution of precision mask</param>
		/// <param name="tDop">Time dilution of precision mask</param>
		/// <param name="pAcc">Position accuracy mask</param>
		/// <param name="tAcc">Time accuracy mask</param>
		/// <param name="staticHoldThreshold">Speed in m/s below which static navigation will be applied</param>
		/// <param name="dgpsTimeout">Timeout for SBAS correction data. Value 0 represents infinite timeout.</param>
		/// <param name="cnoThresholdNumberSatellites">
		/// Number of satellites below cnothreshold needed for
		/// C/No based fix status decision (only for FW verison >= 7.04).
		/// 0: C/No threshold based fix status decision is disabled.
		/// </param>
		/// <param name="cnoThreshold">
		/// C/No threshold for deciding whether to attempt a fix
		/// (only for FW version >= 7.04). Only GNSS with C/No > CnoThreshold dBHz are taken into account for
		/// deciding whether or not to acknowledge/attempt a fix.
		/// </param>
		/// <param name="staticHoldMaxDistance">Maximum distance for static hold in meters</param>
		/// <param name="utcStandard">UTC selection</param>
		public NavigationEngineSettingsCommand(UbloxPlatform? dynModel = null,
											   PositionFixingMode? fixMode = null,
											   int? fixedAltitude = null,
											   uint? fixedAltitudeVariation = null,
											   sbyte? minElevation = null,
											   ushort? pDop = null,
											   ushort? tDop = null,
											   ushort? pAcc = null,
											   ushort? tAcc = null,
											   byte? staticHoldThreshold = null,
											   byte? dgpsTimeout = null,
											   byte? cnoThresholdNumberSatellites = null,
											   byte? cnoThreshold = null,
											   ushort? staticHoldMaxDistance = null,
											   UbloxUtcStandard? utcStandard = null)
			: base(PollNavigationEngineSettingsCommand.CfgNav5, new byte[36], "CFG-NAV5")
		{
			CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
			DynModel = dynModel;
			FixMode = fixMode;
			FixedAltitude = fixedAltitude;
			FixedAltitudeVariation = fixedAltitudeVariation;
			MinElevation = minElevation;
			PDop = pDop;
			TDop = tDop;
			PAcc = pAcc;
			TAcc = tAcc;
			StaticHoldThreshold = staticHoldThreshold;
			DgpsTimeout = dgpsTimeout;
			CnoThresholdNumberSatellites = cnoThresholdNumberSatellites;
			CnoThreshold = cnoThreshold;
			StaticHoldDistance = staticHoldMaxDistance;
			UtcStandard = utcStandard;
		}

		/// <summary>
		/// Mask
		/// </summary>
		public Nav5Bitfield Mask
		{
			get
			{
				// The mask is the first two payload bytes, little-endian; it tells the receiver
				// which of the following fields to apply.
				return (Nav5Bitfield)EndianAwareBitConverter.ToUInt16(GetPayload(), 0, Endianness.LittleEndian);
			}
			set
			{
				// Only bytes 0 and 1 are overwritten, so a mask change never disturbs field values
				// already written further into the payload.
				var mask = EndianAwareBitConverter.GetBytes((ushort)value, Endianness.LittleEndian);
				var payload = GetPayload();
				payload[0] = mask[0];
				payload[1] = mask[1];
				UpdatePayload(payload);
			}
		}

		private ushort? _pDop;
		public ushort? PDop
		{
			get
			{
				return _pDop;
			}
			set
			{
				// Setting the same value again returns early, so neither the payload nor the mask
				// is touched a second time.
				if (value == _pDop) return;
				_pDop = value;
				var payload = GetPayload();
				// PDop goes to bytes 14-15; null writes zero and clears the FixAndDop bit, so the
				// zero is not applied.
				Array.Copy(EndianAwareBitConverter.GetBytes(value ?? 0, Endianness.LittleEndian), 0, payload, 14, 2);
				UpdatePayload(payload);
				Mask = value == null ? Mask & ~Nav5Bitfield.PosMask : Mask | Nav5Bitfield.PosMask;
			}
		}

		private ushort? _tDop;
		public ushort? TDop
		{
			get
			{
				return _tDop;
			}
			set
			{
				if (value == _tDop) return;
				_tDop = value;
				var payload = GetPayload();
				// TDop goes to bytes 16-17 and shares the TimeAccuracy bit with TAcc.
				Array.Copy(EndianAwareBitConverter.GetBytes(value ?? 0, Endianness.LittleEndian), 0, payload, 16, 2);
				UpdatePayload(payload);
				// Clearing either TDop or TAcc to null clears TimeAccuracy even while the other
				// still has a value.
				Mask = value == null ? Mask & ~Nav5Bitfield.TimeMask : Mask | Nav5Bitfield.TimeMask;
			}
		}

		private ushort? _pAcc;
		public ushort? PAcc
		{
			get
			{
				return _pAcc;
			}
			set
			{
				if (value == _pAcc) return;
				_pAcc = value;
				var payload = GetPayload();
				Array.Copy(EndianAwareBitConverter.GetBytes(value ?? 0, Endianness.LittleEndian), 0, payload, 18, 2);
				UpdatePayload(payload);
				// PAcc goes to bytes 18-19 under the PinpointAccuracy bit.
				Mask = value == null ? Mask & ~Nav5Bitfield.PosMask : Mask | Nav5Bitfield.PosMask;
			}
		}

		private ushort? _tAcc;
		public ushort? TAcc
		{
			get
			{
				return _tAcc;
			}
			set
			{
				if (value == _tAcc) return;
				_tAcc = value;
				var payload = GetPayload();
				// TAcc goes to bytes 20-21.
				Array.Copy(EndianAwareBitConverter.GetBytes(value ?? 0, Endianness.LittleEndian), 0, payload, 20, 2);
				UpdatePayload(payload);
				Mask = value == null ? Mask & ~Nav5Bitfield.TimeMask : Mask | Nav5Bitfield.TimeMask;
			}
		}

		private byte? _dgpsTimeout;
		/// <summary>
		/// Timeout for SBAS correction data. Value 0 represents infinite timeout.
		/// </summary>
		public byte? DgpsTimeout
		{
			get
			{
				return _dgpsTimeout;
			}
			set
			{
				if (value == _dgpsTimeout) return;
				_dgpsTimeout = value;
				var payload = GetPayload();
				// Only the first byte of the little-endian short is copied, so byte 23 gets the
				// low byte of the timeout.
				Array.Copy(EndianAwareBitConverter.GetBytes((short)(value ?? 0), Endianness.LittleEndian), 0, payload, 23, 1);
				UpdatePayload(payload);
				Mask = value == null ? Mask & ~Nav5Bitfield.DgpsMask : Mask | Nav5Bitfield.DgpsMask;
			}
		}

		private byte? _cnoThresholdNumberSatellites;
		/// <summary>
		/// Number of satellites below cnothreshold needed for
		/// C/No based fix status decision (only for FW verison >= 7.04).
		/// 0: C/No threshold based fix status decision is disabled.
		/// </summary>
		public byte? CnoThresholdNumberSatellites
		{
			get
			{
				return _cnoThresholdNumberSatellites;
			}
			set
			{
				if (value == _cnoThresholdNumberSatellites) return;
				_cnoThresholdNumberSatellites = value;
				var payload = GetPayload();
				// CnoThresholdNumberSatellites takes byte 24 and shares the Cno bit with
				// CnoThreshold at byte 25; setting either one to null clears the bit for both.
				Array.Copy(EndianAwareBitConverter.GetBytes((short)(value ?? 0), Endianness.LittleEndian), 0, payload, 24, 1);
				UpdatePayload(payload);
				Mask = value == null ? Mask & ~Nav5Bitfield.CnoThreshold : Mask | Nav5Bitfield.CnoThreshold;
			}
		}

		private byte? _cnoFixThreshold;
		/// <summary>
		/// C/No threshold for deciding whether to attempt a fix
		/// (only for FW version >= 7.04). Only GNSS with C/No > CnoThreshold dBHz are taken into account for
		/// deciding whether or not to acknowledge/attempt a fix.
		/// </summary>
		public byte? CnoThreshold
		{
			get
			{
				return _cnoFixThreshold;
			}
			set
			{
				if (value == _cnoFixThreshold) return;
				_cnoFixThreshold = value;
				var payload = GetPayload();
				Array.Copy(EndianAwareBitConverter.GetBytes((short)(value ?? 0), Endianness.LittleEndian), 0, payload, 25, 1);
				UpdatePayload(payload);
				Mask = value == null ? Mask & ~Nav5Bitfield.CnoThreshold : Mask | Nav5Bitfield.CnoThreshold;
			}
		}

		private byte? _staticHoldThreshold;
		/// <summary>
		/// Speed in m/s below which static navigation will be applied
		/// </summary>
		public byte? StaticHoldThreshold
		{
			get
			{
				return _staticHoldThreshold;
			}
			set
			{
				if (value == _staticHoldThreshold) return;
				_staticHoldThreshold = value;
				var payload = GetPayload();
				// StaticHoldThreshold is a single byte at offset 22; it shares the StaticHold bit
				// with StaticHoldDistance.
				payload[22] = value ?? 0;
				UpdatePayload(payload);
				Mask = value == null ? Mask & ~Nav5Bitfield.StaticHoldMask : Mask | Nav5Bitfield.StaticHoldMask;
			}
		}

		private ushort? _staticHoldDistance;
		/// <summary>
		/// Maximum distance for static hold in meters
		/// </summary>
		public ushort? StaticHoldDistance
		{
			get
			{
				return _staticHoldDistance;
			}
			set
			{
				if (value == _staticHoldDistance) return;
				_staticHoldDistance = value;
				var payload = GetPayload();
				// A null distance leaves bytes 28-29 as they were rather than zeroing them, and
				// only the StaticHold bit is cleared.
				if (value != null)
				{
					var distanceBytes = EndianAwareBitConverter.GetBytes(value.Value, Endianness.LittleEndian);
					payload[28] = distanceBytes[0];
					payload[29] = distanceBytes[1];
				}
				UpdatePayload(payload);
				// Setting either static hold value to null clears StaticHold even if the other
				// still holds a value.
				Mask = value == null ? Mask & ~Nav5Bitfield.StaticHoldMask : Mask | Nav5Bitfield.StaticHoldMask;
			}
		}

		private UbloxUtcStandard? _utcStandard;
		public UbloxUtcStandard? UtcStandard
		{
			get
			{
				return _utcStandard;
			}
			set
			{
				if (value == _utcStandard) return;
				_utcStandard = value;
				var payload = GetPayload();
				// Only the low byte of the UTC standard is copied, into byte 30.
				Array.Copy(EndianAwareBitConverter.GetBytes((short)(value ?? 0), Endianness.LittleEndian), 0, payload, 30, 1);
				UpdatePayload(payload);
				Mask = value == null ? Mask & ~Nav5Bitfield.Utc : Mask | Nav5Bitfield.Utc;
			}
		}

		private int? _fixedAltitude;
		public int? FixedAltitude
		{
			get
			{
				return _fixedAltitude;
			}
			set
			{
				if (value == _fixedAltitude) return;
				_fixedAltitude = value;
				var payload = GetPayload();
				// FixedAltitude is a 4-byte little-endian signed value at bytes 4-7; it shares the
				// FixMode bit with FixMode and FixedAltitudeVariation.
				Array.Copy(EndianAwareBitConverter.GetBytes(value ?? 0, Endianness.LittleEndian), 0, payload, 4, 4);
				UpdatePayload(payload);
				// Clearing any one of FixMode, FixedAltitude or FixedAltitudeVariation clears the
				// FixMode bit that all three rely on.
				Mask = value == null ? Mask & ~Nav5Bitfield.PosFixMode : Mask | Nav5Bitfield.PosFixMode;
			}
		}

		private uint? _fixedAltitudeVariation;
		public uint? FixedAltitudeVariation
		{
			get
			{
				return _fixedAltitudeVariation;
			}
			set
			{
				if (value == _fixedAltitudeVariation) return;
				_fixedAltitudeVariation = value;
				var payload = GetPayload();
				// FixedAltitudeVariation takes bytes 8-11.
				Array.Copy(EndianAwareBitConverter.GetBytes(value ?? 0, Endianness.LittleEndian), 0, payload, 8, 4);
				UpdatePayload(payload);
				Mask = value == null ? Mask & ~Nav5Bitfield.PosFixMode : Mask | Nav5Bitfield.PosFixMode;
			}
		}

		private UbloxPlatform? _dynModel;
		public UbloxPlatform? DynModel
		{
			get
			{
				return _dynModel;
			}
			set
			{
				if (value == _dynModel) return;
				_dynModel = value;
				var payload = GetPayload();
				// DynModel is written as its enum value cast to one byte at offset 2.
				payload[2] = value == null ? (byte)0 : (byte)value.Value;
				UpdatePayload(payload);
				Mask = value == null ? Mask & ~Nav5Bitfield.DynModel : Mask | Nav5Bitfield.DynModel;
			}
		}

		private PositionFixingMode? _fixMode;
		public PositionFixingMode? FixMode
		{
			get
			{
				return _fixMode;
			}
			set
			{
				if (_fixMode == value) return;
				_fixMode = value;
				var payload = GetPayload();
				// FixMode is a single byte at offset 3.
				payload[3] = value == null ? (byte)0 : (byte)value.Value;
				UpdatePayload(payload);
				Mask = value == null ? Mask & ~Nav5Bitfield.PosFixMode : Mask | Nav5Bitfield.PosFixMode;
			}
		}

		private sbyte? _minElevation;
		/// <summary>
		/// Minimum elevation for a satellite above the horizon for it to be used in navigation
		/// </summary>
		public sbyte? MinElevation
		{
			get
			{
				return _minElevation;
			}
			set
			{
				if (_minElevation == value) return;
				_minElevation = value;
				var payload = GetPayload();
				// The signed elevation is stored as its raw byte at offset 12, so -5 becomes 0xFB.
				payload[12] = value == null ? (byte)0 : (byte)value.Value;
				UpdatePayload(payload);
				Mask = value == null ? Mask & ~Nav5Bitfield.MinEl : Mask | Nav5Bitfield.MinEl;
			}
		}
	}
}
