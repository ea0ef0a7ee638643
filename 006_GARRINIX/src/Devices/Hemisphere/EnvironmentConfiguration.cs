/*
 * Picks one of three preset receiver environments (open sky, forest, fast), or reports Custom,
 * from the JMode set and mask angle the receiver has enabled, and writes a chosen preset back.
 * Each preset is a mode list plus a mask angle, and ReceiverModes resolves the list for a receiver
 * model for both reading and writing. Refresh reads the active configuration and selects the
 * matching pick-list entry. Save reads the selection and calls ConfigureEnvironment, which fetches
 * the current state and has UpdateEnvironment send only the differences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
	public class EnvironmentConfiguration : ReceiverConfiguration
	{
		public EnvironmentConfiguration()
		: base(HemisphereConfigurations.Environment)
		{
			DisplayName = Resources.Environment;
			Description = Resources.EnvironmentDescription;
			// This must stay the first entry in Parameters, because Save and the private Refresh
			// both read Parameters.First().
			Parameters.Add(new EnvironmentPickList(this));

		}

		/// <summary>
		/// Forest and OpenSky share the value 10, so when reading back, a mask of 10 is told apart
		/// by the mode list alone. Fast and OpenSky must keep different values because both are
		/// case labels in the private Refresh.
		/// </summary>
		public const int ForestMaskAngle = 10;
		public const int OpenSkyMaskAngle = 10;
		public const int FastMaskAngle = 5;

		// GPS/GLONASS can only be enabled if there are two Jmodes running at the same time
		// which means the enable is done separately from the disables.
		// SureTrack being always on isn't enough for GPS/GLONASS to work.
		// SBAS is unnecessary for forest mode because of the diffuse signals
		// Open Sky mode does not need to be slow, but it doesn't hurt to respond to
		// signal changes quickly. Open sky or normal are basically the same.
		protected static readonly ICollection<JMode> ForestModes = new List<JMode>()
			{
				JMode.GloFix,
				JMode.Mixed,
				JMode.SbasR,
				JMode.NullNmea
			};
		
		/// <summary>
		/// This list differs from the forest and fast lists only by having SureTrack in place of
		/// SbasR.
		/// </summary>
		protected static readonly ICollection<JMode> OpenSkyModes = new List<JMode>()
		{
			JMode.GloFix,
			JMode.Mixed,
			JMode.SureTrack,
			JMode.NullNmea
		};
		
		/// <summary>
		/// This has the same modes as ForestModes, so Fast and Forest differ only by mask angle.
		/// </summary>
		protected static readonly ICollection<JMode> FastModes = new List<JMode>()
		{
			JMode.GloFix,
			JMode.Mixed,
			JMode.SbasR,
			JMode.NullNmea
		};

		/// <summary>
		/// For most models this returns the shared static list itself, so callers must not change
		/// it. GNS3M and GNS3S get a new list without GloFix; for example, OpenSky gives Mixed,
		/// SureTrack and NullNmea. Custom or any other value gives an empty list.
		/// </summary>
		public static ICollection<JMode> ReceiverModes(string receiverModel, ReceiverEnvironment environment)
		{
			ICollection<JMode> modes;

			switch (environment)
			{
				case ReceiverEnvironment.OpenSky:
					modes = OpenSkyModes;
					break;
				case ReceiverEnvironment.Forest:
					modes = ForestModes;
					break;
				case ReceiverEnvironment.Fast:
					modes = FastModes;
					break;

				default:
					//Mode is something that is selected
					modes = new List<JMode>();
					break;
			}

			if (receiverModel == "GNS3M" || receiverModel == "GNS3S")
			{
				return modes.Where(x=> x != JMode.GloFix).ToList();
			}

			return modes;
		}

		public override async Task Refresh(IGnssReceiver receiver)
		{
			// IsEnabled stays off while the query is in flight, and it is turned back on
			// afterwards even when no data came back.
			IsEnabled = false;

			var environmentReceiver = (HemisphereReceiver) receiver;

			var command = await environmentReceiver.GetValidActiveConfiguration().ConfigureAwait(false);
			if (command.Response != null)
			{
				Refresh(command.Response, receiver);
			}
			else
			{
				receiver.Logger.Warn("Could not determine active environment because JSHOW did not respond with data");
			}

			IsEnabled = true;
		}

		public override async Task Save(IGnssReceiver receiver)
		{
			// The cast relies on the pick list added in the constructor being the first parameter.
			var environmentParameter = (EnvironmentPickList)Parameters.First();

			if (environmentParameter.SelectedItem == null)
			{
				// This can happen if the environment is custom. If we don't do this, we crash later. We're not going to do anything here.
				return;
			}

			var environment = (ReceiverEnvironment)environmentParameter.SelectedItem.Item;

			var hemisphereReceiver = (HemisphereReceiver) receiver;
			await ConfigureEnvironment(hemisphereReceiver, environment).ConfigureAwait(false);
		}

		public static async Task ConfigureEnvironment(HemisphereReceiver receiver, ReceiverEnvironment environment)
		{
			var validConfigurationCommand = await receiver.GetValidActiveConfiguration();

			if (validConfigurationCommand == null || validConfigurationCommand.Response == null)
			{
				receiver.Logger.Warn("Failed to save environment setting because JSHOW did not respond");
				return;
			}
			
			// Both values come from one configuration snapshot, taken before any command is sent.
			var modes = validConfigurationCommand.Response.GetEnabledModes();
            var mask = validConfigurationCommand.Response.GetMask();

            receiver.Logger.DebugFormatted("Configuring receiver for {0} environment", environment);

			// Custom or any other environment matches no case, so nothing is sent, but the
			// configuration is still read again below.
			switch (environment)
			{
                case ReceiverEnvironment.OpenSky:
				{
					var requiredModes = ReceiverModes(receiver.ReceiverModel, environment);
                    receiver.Logger.Info("Updating receiver environment to open sky");
                    await UpdateEnvironment(modes, requiredModes, mask, EnvironmentConfiguration.OpenSkyMaskAngle, receiver).ConfigureAwait(false);
					break;
				}

                case ReceiverEnvironment.Forest:
				{
					var requiredModes = ReceiverModes(receiver.ReceiverModel, environment);

                    receiver.Logger.Info("Updating receiver environment to forest");
                    await UpdateEnvironment(modes, requiredModes, mask, EnvironmentConfiguration.ForestMaskAngle, receiver).ConfigureAwait(false);
					break;
				}

                case ReceiverEnvironment.Fast:
				{
					var requiredModes = ReceiverModes(receiver.ReceiverModel, environment);

                    receiver.Logger.Info("Updating receiver environment to fast");
                    await UpdateEnvironment(modes, requiredModes, mask, EnvironmentConfiguration.FastMaskAngle, receiver).ConfigureAwait(false);
					break;
				}
			}

			//Needed to get the updated card below the profile selector
			await receiver.GetValidActiveConfiguration();
		}

		/// <summary>
		/// Commands go out in this order: disables, then enables, then the mask, each awaited
		/// before the next. For example, existing GloFix, Mixed and SbasR with OpenSky on a
		/// non-GNS3 model disables SbasR, then enables SureTrack and NullNmea. A null existingModes
		/// skips the disables and enables every required mode.
		/// </summary>
		public static async Task UpdateEnvironment(ICollection<JMode> existingModes, ICollection<JMode> requiredModes, int? existingMask, int requiredMask, IGnssReceiver receiver)
		{
		    if (existingModes != null)
		    {
		        foreach (var jmode in existingModes)
		        {
		            if (!requiredModes.Contains(jmode))
		            {
		                receiver.Logger.DebugFormatted("Disabling mode {0} for environment", jmode);
		                var command = new JModeCommand(jmode)
		                {
		                    IsDisabled = true
		                };

		                await receiver.SendCommandWithSilentFailure(command).ConfigureAwait(false);
		            }
		        }
		    }
			
			foreach (var jmode in requiredModes)
			{
			    if (existingModes == null || !existingModes.Contains(jmode))
			    {
			        receiver.Logger.DebugFormatted("Enabling mode {0} for environment", jmode);

			        var command = new JModeCommand(jmode);

			        await receiver.SendCommandWithSilentFailure(command).ConfigureAwait(false);
			    }
			}
            
		    // A missing mask is always written, and a mask that is already equal sends nothing.
		    if (!existingMask.HasValue || existingMask != requiredMask)
		    {
		        receiver.Logger.DebugFormatted("Updating mask angle from {0} to {1} for environment", existingMask, requiredMask);
		        var command = new JMaskCommand
		        {
		            Value = requiredMask
		        };

		        await receiver.SendCommandWithSilentFailure(command).ConfigureAwait(false);
		    }
		}
        
		/// <summary>
		/// A mode set matches a preset only if every enabled mode is in that preset's list and the
		/// counts are equal.
		/// </summary>
		private void Refresh(IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response, IGnssReceiver receiver)
		{
			var maskResult = response.GetMask();
			var modes = response.GetEnabledModes();

			var environmentParameter = Parameters.First() as EnvironmentPickList;

			if (modes == null || modes.Count == 0)
			{
				environmentParameter.Select(ReceiverEnvironment.Custom);
				return;
			}

            // A mask of 5 checks only Fast, and a mask of 10 checks OpenSky and then Forest. For
            // example, mask 10 with GloFix, Mixed, SbasR and NullNmea fails OpenSky because of
            // SbasR, so Forest is selected.
            switch (maskResult)
            {
                case EnvironmentConfiguration.FastMaskAngle:

                    if (modes.All(mode => ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.Fast).Contains(mode)) &&
                        modes.Count == ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.Fast).Count)
                    {
                        environmentParameter.Select(ReceiverEnvironment.Fast);
                        return;
                    }
                    break;

                case EnvironmentConfiguration.OpenSkyMaskAngle:

                    if (modes.All(mode => ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.OpenSky).Contains(mode)) &&
                        modes.Count == ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.OpenSky).Count)
                    {
                        environmentParameter.Select(ReceiverEnvironment.OpenSky);
                        return;
                    }
                    else if (modes.All(mode => ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.Forest).Contains(mode)) &&
                             modes.Count == ReceiverModes(receiver.ReceiverModel, ReceiverEnvironment.Forest).Count)
                    {
                        environmentParameter.Select(ReceiverEnvironment.Forest);
                        return;
                    }
                    break;
            }

            // This is reached when the mask matched a case but the modes did not, or when the mask
            // matched no case.
            environmentParameter.Select(ReceiverEnvironment.Custom);
        }
	}
}
