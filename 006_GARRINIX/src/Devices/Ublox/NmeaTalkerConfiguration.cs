/*
 * Reads and writes the receiver's main NMEA talker ID through a single pick-list parameter.
 * Refresh polls the NMEA protocol settings, keeps that poll command in a field and selects the
 * reported main talker ID. Save reuses that poll, or polls again, and then sends a configure
 * command. The command copies every other protocol field from the poll and changes only the main
 * and GSV talker IDs.
 */
using System;
using System.Threading.Tasks;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
	internal class NmeaTalkerConfiguration : ReceiverConfiguration
	{
		private readonly UbloxNmeaTalkerParameter _nmeaTalkerParameter;
		/// <summary>
		/// This field is shared between Refresh and Save. Save rebuilds the full protocol settings
		/// from the last poll's values, so it writes back whatever that poll read.
		/// </summary>
		private PollNmeaProtocolCommand _refreshCommand;

		public NmeaTalkerConfiguration()
			: base(UbloxConfigurationKeys.NmeaTalker)
		{
			DisplayName = Resources.NmeaTalkerId;
			Description = Resources.NmeaTalkerIdDescription;
			_nmeaTalkerParameter = new UbloxNmeaTalkerParameter(this);
			Parameters.Add(_nmeaTalkerParameter);
		}

		public override async Task Refresh(IGnssReceiver receiver)
		{
			_refreshCommand = new PollNmeaProtocolCommand();

			try
			{
				await receiver.SendCommand(_refreshCommand).ConfigureAwait(false);
			}
			catch(Exception e)
			{
				throw new ReceiverCommandFailedException("Failed to refresh NMEA protocol", e, _refreshCommand);
			}


			// Both talker IDs must be present. A reply without them counts as a failure, and the
			// current selection is left unchanged.
			if (!_refreshCommand.MainTalkerId.HasValue || !_refreshCommand.GsvTalkerId.HasValue)
			{
				throw new ReceiverCommandFailedException("Failed to refresh NMEA protocol",
														 _refreshCommand);
			}

			var talkerId = (NmeaTalkerIds)_refreshCommand.MainTalkerId.Value;

			receiver.Logger.InfoFormatted("Current talker ID: {0}", talkerId);
			_nmeaTalkerParameter.Select(talkerId);
		}

		public override async Task Save(IGnssReceiver receiver)
		{
			// Save may run without a prior Refresh, or after a poll whose reply had no filter, so
			// it polls again in those cases.
			if (_refreshCommand == null || !_refreshCommand.Filter.HasValue)
			{
				_refreshCommand = new PollNmeaProtocolCommand();

				try
				{
					await receiver.SendCommand(_refreshCommand).ConfigureAwait(false);
				}
				catch (Exception e)
				{
					throw new ReceiverCommandFailedException("Failed to refresh the NMEA protocol so that the command could be saved", e, _refreshCommand);
				}
			}

			// ReSharper disable PossibleInvalidOperationException
			if (!_refreshCommand.Filter.HasValue
				|| !_refreshCommand.NmeaVersionByte.HasValue
				|| !_refreshCommand.MaxNumSv.HasValue
				|| !_refreshCommand.Flags.HasValue
				|| !_refreshCommand.GnssToFilter.HasValue
				|| !_refreshCommand.SvNumbering.HasValue
				|| !_refreshCommand.MainTalkerId.HasValue
				|| !_refreshCommand.GsvTalkerId.HasValue)
			{
				throw new ReceiverCommandFailedException("Failed to refresh the NMEA protocol so that the command could be saved",
														 _refreshCommand);
			}
			// ReSharper restore PossibleInvalidOperationException

			var talkerId = (NmeaTalkerIds)_nmeaTalkerParameter.SelectedItem.Item;
			var mainTalkerByte = (byte)talkerId;
			// The GSV talker byte is 0 for Auto and 1 for every other choice. For example,
			// choosing Gn writes Gn's byte as the main talker and 1 for GSV.
			var gsvTalkerIdByte = (byte)(talkerId == NmeaTalkerIds.Auto ? 0 : 1);
			receiver.Logger.InfoFormatted("Updating talker ID to {0}", talkerId);
			var cmd = new ConfigureNmeaProtocolCommand(_refreshCommand.Filter.Value,
													   _refreshCommand.NmeaVersionByte.Value,
													   _refreshCommand.MaxNumSv.Value,
													   _refreshCommand.Flags.Value,
													   _refreshCommand.GnssToFilter.Value,
													   _refreshCommand.SvNumbering.Value,
													   mainTalkerByte,
													   gsvTalkerIdByte,
													   _refreshCommand.BdsTalkerId);
			try
			{
				await receiver.SendCommand(cmd).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				throw new ReceiverCommandFailedException("Failed to set the NMEA protocol. Command was not acknowledged", e, cmd);
			}

			// A send that returns without throwing still fails here when the acknowledgement is
			// missing or negative.
			if (cmd.Acknowledged == null || !cmd.Acknowledged.Value)
				throw new ReceiverCommandFailedException("Failed to set the NMEA protocol. Command was not acknowledged", cmd);
		}
	}
}
