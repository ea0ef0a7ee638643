/*
 * Reads and sets how often the receiver outputs its logged messages on the port being configured.
 * Refresh takes the highest rate found in the receiver's active JSHOW configuration and selects
 * the matching rate bucket. It also applies the subscription's ceiling through MaximumRate, which
 * the pick list uses to filter its choices. Save rewrites every ASCII and binary message entry for
 * that port to the selected rate. Each message type is capped by its own limit and by the
 * subscription's limit. Afterwards Save expires the cached configuration so that the next read
 * fetches it again.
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
		public class UpdateRateConfiguration : ReceiverConfiguration
		{
				public UpdateRateConfiguration () : base (HemisphereConfigurations.UpdateRate)
				{
						DisplayName = Resources.UpdateRate;
						Description = Resources.UpdateRateDescription;

						Parameters.Add (new ReceiverUpdateRateParameter (this));
				}

				public ReceiverUpdateRates? MaximumRate { get; set; }

				/// <summary>
				/// Applies the message-type cap first. If that cap is already One or lower, the
				/// subscription is not consulted. Otherwise the lower of the cap and the
				/// subscription's maximum is used. For example, "GPRMC" at Twenty is capped to Ten,
				/// and a subscription maximum of Five then gives Five. All comparisons use the
				/// enum's underlying order.
				/// </summary>
				protected internal static ReceiverUpdateRates GetMaxAllowedRate (
						string commandId, IGnssReceiver receiver, ReceiverUpdateRates updateRate)
				{
						var max = GetMaximumAllowedMessageRate (commandId, updateRate);

						if (max <= ReceiverUpdateRates.One) return max;

						var hemisphere = (HemisphereReceiver)receiver;

						if (hemisphere.ActiveSubscription == null) return max;

						updateRate = hemisphere.ActiveSubscription.GetMaxUpdateRate (hemisphere);

						return updateRate < max ? updateRate : max;
				}

				static async Task ChangeConfigurationUpdateRate (
						HemisphereReceiver hemisphere, JshowCommand.JshowType type, JshowResponse response,
						string selectedPort, ReceiverUpdateRates updateRate)
				{
						// Any failure, including a non-numeric binary id, is logged and swallowed
						// here. This lets Save carry on with the remaining entries.
						try {
								var commandId = string.Empty;
								var isCorrectType = false;

								// Only ASCII and binary entries are handled. For any other type
								// isCorrectType stays false, and the method returns before reading
								// a rate.
								if (type == JshowCommand.JshowType.Asc || type == JshowCommand.JshowType.Bin) {
										commandId = response.Data[0];
										isCorrectType = PortEnumExtensions.IsJshowDataFromSelectedPort (hemisphere, response, selectedPort);
								}

								if (!isCorrectType) return;


								// Field 1 of the entry holds that message's current output rate,
								// and field 0 holds its id.
								var rate = response.GetDouble (1);

								await SendCommand (commandId, hemisphere, updateRate, rate, type)
												.ConfigureAwait (false);
						} catch (Exception ex) {
								hemisphere.Logger.ErrorFormatted ("Failed to change update rate for {0}", response);
								hemisphere.Logger.Error (ex.Message, ex);
						}
				}

				static ReceiverUpdateRates GetMaximumAllowedMessageRate (string commandId, ReceiverUpdateRates updateRate)
				{
						// Uses substring tests, so "GPGSV" matches "GSV". Every binary check needs
						// "BIN" plus a digit string, and the "2" test matches any such id that
						// contains a 2. These ids are limited to One, which takes priority over
						// the RMC test below.
						if (commandId.Contains ("ALM") || commandId.Contains ("DTM") || commandId.Contains ("GBS") ||
								commandId.Contains ("GSA") || commandId.Contains ("GST") || commandId.Contains ("GSV") ||
								commandId.Contains ("RRE") || commandId.Contains ("INTLT") ||
								commandId.Contains ("GRS") || commandId.Contains ("D1") ||
								(commandId.Contains ("BIN") && commandId.Contains ("2")) ||
								(commandId.Contains ("BIN") && commandId.Contains ("35")) ||
								(commandId.Contains ("BIN") && commandId.Contains ("36")) ||
								(commandId.Contains ("BIN") && commandId.Contains ("62")) ||
								(commandId.Contains ("BIN") && commandId.Contains ("65")) ||
								(commandId.Contains ("BIN") && commandId.Contains ("69")) ||
								(commandId.Contains ("BIN") && commandId.Contains ("80")) ||
								(commandId.Contains ("BIN") && commandId.Contains ("89")) ||
								(commandId.Contains ("BIN") && commandId.Contains ("92")) ||
								(commandId.Contains ("BIN") && commandId.Contains ("94")) ||
								(commandId.Contains ("BIN") && commandId.Contains ("95")) ||
								(commandId.Contains ("BIN") && commandId.Contains ("98")) ||
								(commandId.Contains ("BIN") && commandId.Contains ("99")) ||
								(commandId.Contains ("BIN") && commandId.Contains ("100"))) {
								// Only lowers the rate. A request already at or below One passes
								// through unchanged.
								if (updateRate > ReceiverUpdateRates.One) updateRate = ReceiverUpdateRates.One;

								return updateRate;
						}

						if (commandId.Contains ("RMC")) {
								// RMC messages may run up to Ten. Any other id not listed above
								// keeps the requested rate.
								if (updateRate > ReceiverUpdateRates.Ten) updateRate = ReceiverUpdateRates.Ten;

								return updateRate;
						}

						// No change
						return updateRate;
				}

				static double GetUpdateRateFromConfiguration (JshowCommand configuration, HemisphereReceiver hemisphere)
				{
						// Only JSHOW entries that belong to this port are considered below.
						var selectedPort = hemisphere.PortToConfigure.GetOtherPortString (hemisphere.ConnectedPort);

						double rate;

						// Takes the highest rate among ASCII messages whose id starts with "G" (in
						// any case) and among all binary messages on the selected port. The extra
						// 0.0 keeps Max from throwing on an empty sequence, so the result is 0
						// when nothing qualifies.
						rate = configuration.Response
								.Where (item => item.Key == JshowCommand.JshowType.Asc || item.Key == JshowCommand.JshowType.Bin)
								.SelectMany (item => item.Value, (item, response) => new {item, response})
								.Where (a => PortEnumExtensions.IsJshowDataFromSelectedPort (hemisphere, a.response, selectedPort))
								.Select (a => new {a, message = a.response.Data[0]})
								.Where (a => !string.IsNullOrEmpty (a.message) &&
														(a.message.ToUpperInvariant ().StartsWith ("G") || a.a.item.Key == JshowCommand.JshowType.Bin))
								.Select (a => a.a.response.GetDouble (1)).Concat (new[] {0.0})
								.Max ();

						return rate;
				}

				static async Task SendCommand (
						string commandId, HemisphereReceiver hemisphere, ReceiverUpdateRates updateRate,
						double existingUpdateRate, JshowCommand.JshowType type)
				{
						// The requested rate is compared with the existing rate before capping. An
						// entry already at the requested rate gets no command.
						if (updateRate != existingUpdateRate.ToUpdateRate ()) {
								// Check if allowed
								updateRate = GetMaxAllowedRate (commandId, hemisphere, updateRate);

								ReceiverCommand command;

								if (type == JshowCommand.JshowType.Bin) {
										// Binary ids must parse as integers. A non-numeric id
										// throws here, and the caller catches the exception.
										var hemisphereBinaryMessage = (HemisphereBinaryMessages)Convert.ToInt32 (commandId);
										command = new JBinCommand (hemisphereBinaryMessage, updateRate);
								} else {
										command = new JascCommand (commandId, updateRate);
								}

								hemisphere.Logger.Debug ("Changing update rate");

								await hemisphere.SendConfigurationCommand (command)
												.ConfigureAwait (false);
						}
				}

				public override async Task Refresh (IGnssReceiver receiver)
				{
						var hemisphere = (HemisphereReceiver)receiver;

						double updateRate;

						JshowCommand configuration;

						// Without a valid configuration the method returns early, leaving the
						// selection and MaximumRate unchanged.
						if ((configuration = await hemisphere.GetValidActiveConfiguration (false)
								.ConfigureAwait (false)) != null) {
								updateRate = GetUpdateRateFromConfiguration (configuration, hemisphere);
						} else {
								receiver.Logger.Error ("Failed to refresh update rate");
								return;
						}

						var parameter = (ReceiverUpdateRateParameter)Parameters.First ();

						if (hemisphere.ActiveSubscription != null) {
								// Raising the change event lets the list re-evaluate IsEligible
								// against the new ceiling.
								MaximumRate = hemisphere.ActiveSubscription.GetMaxUpdateRate (hemisphere);
								parameter.RaiseAvailableItemsChanged ();
						}

						// Rates of 0 or below, or above 20, clear the selection.
						if (updateRate <= 0 || updateRate > 20) {
								parameter.SelectedItem = null;
						} else {
								// The first item whose range contains the rate is selected: 0.5
								// selects One, 3 selects Five and 7 selects Ten. The Ten case has
								// no lower bound, so it relies on the smaller buckets being tested
								// earlier. A rate such as 15 matches no case, so the previous
								// selection stays.
								foreach (var item in parameter.AvailableItems) {
										var rate = (ReceiverUpdateRates)item.Item;

										// Save target update rate for extra config logic later
										hemisphere.TargetUpdateRate = rate;

										switch (rate) {
										case ReceiverUpdateRates.Zero:

												if (updateRate <= 0) {
														parameter.SelectedItem = item;
														return;
												}

												break;

										case ReceiverUpdateRates.One:
												if (updateRate <= 1 && updateRate > 0) {
														parameter.SelectedItem = item;
														return;
												}

												break;

										case ReceiverUpdateRates.Two:

												if (updateRate <= 2 && updateRate > 1) {
														parameter.SelectedItem = item;
														return;
												}

												break;

										case ReceiverUpdateRates.Five:

												if (updateRate <= 5 && updateRate > 2) {
														parameter.SelectedItem = item;

														return;
												}

												break;

										case ReceiverUpdateRates.Ten:

												if (updateRate <= 10) {
														parameter.SelectedItem = item;

														return;
												}

												break;

										case ReceiverUpdateRates.Twenty:

												if (updateRate >= 20) {
														parameter.SelectedItem = item;

														return;
												}

												break;

										default: // Nothing
												break;
										}
								}
						}

						// Reached only when the selection was cleared or no item matched. The
						// returned configuration is not used.
						await hemisphere.GetValidActiveConfiguration (false)
								.ConfigureAwait (false);
				}

				public override async Task Save (IGnssReceiver receiver)
				{
						var hemisphere = (HemisphereReceiver)receiver;

						var updateRateParameter = (ReceiverUpdateRateParameter)Parameters.First ();

						// Saving requires a selection. Without one, the method logs a warning and
						// changes nothing.
						if (updateRateParameter.SelectedItem == null) {
								receiver.Logger.Warn ("No update rate selected to save");
								return;
						}

						// Store the max rate first
						double maxRate = 0;

						JshowCommand config;

						if ((config = await hemisphere.GetValidActiveConfiguration (false).ConfigureAwait (false)) != null) {
								if (config.Response != null) maxRate = GetUpdateRateFromConfiguration (config, hemisphere);
						}

						// A maximum of 0 means there is no valid configuration, or no ASCII or
						// binary message is logged on the selected port. There is nothing to
						// retime, so the user is warned through the exception.
						if (maxRate <= 0) throw new ConfigurationWarningException (Resources.UpdateConfigurationWarning, Resources.NoLoggingEnabled);

						var rate = (ReceiverUpdateRates)updateRateParameter.SelectedItem.Item;

						hemisphere.TargetUpdateRate = rate;

						// When the configuration has expired, only TargetUpdateRate is updated and
						// no commands are sent.
						if (config != null && !config.Expired) {
								var response = config.Response;

								if (response == null) response = new Dictionary<JshowCommand.JshowType, List<JshowResponse>>();

								var selectedPort = hemisphere.PortToConfigure.GetOtherPortString (hemisphere.ConnectedPort);

								// Entries are processed one at a time, awaiting each command
								// before the next one is sent.
								foreach (var item in response) {
										if (item.Key != JshowCommand.JshowType.Asc && item.Key != JshowCommand.JshowType.Bin)
												continue;

										foreach (var jshowResponse in item.Value) {
												await ChangeConfigurationUpdateRate (hemisphere, item.Key, jshowResponse, selectedPort, rate)
														.ConfigureAwait (false);
										}
								}

								// Expire the configuration so it gets updated now
								hemisphere.ExpireActiveConfiguration ();
						}
				}

				internal class ReceiverUpdateRateParameter : EnumPickListConfigurationParameter<ReceiverUpdateRates>
				{
						/// <summary>
						/// Held so that IsEligible can read the parent's MaximumRate, which Refresh
						/// updates.
						/// </summary>
						readonly UpdateRateConfiguration _updateRateConfig;

						public ReceiverUpdateRateParameter (UpdateRateConfiguration parent) : base (parent)
						{
								_updateRateConfig = parent;
						}

						/// <summary>
						/// Every enum value has display text, but IsEligible below allows only some
						/// of them.
						/// </summary>
						protected override string GetDisplayValue (ReceiverUpdateRates type) =>
								type switch {
										ReceiverUpdateRates.Zero => Resources.Off,
										ReceiverUpdateRates.One => Resources.Rate1Hz,
										ReceiverUpdateRates.Two => Resources.Rate2Hz,
										ReceiverUpdateRates.Four => Resources.Rate4Hz,
										ReceiverUpdateRates.Five => Resources.Rate5Hz,
										ReceiverUpdateRates.Ten => Resources.Rate10Hz,
										ReceiverUpdateRates.Twenty => Resources.Rate20Hz,
										ReceiverUpdateRates.FiveSeconds => Resources.Rate5Sec,
										_ => throw new ArgumentOutOfRangeException (nameof (type), type, null)
								};

						protected override bool IsEligible (PickListItem value, ReceiverUpdateRates enumValue)
						{
								// When a subscription ceiling is known, any rate above it in enum
								// order is excluded.
								if (_updateRateConfig.MaximumRate.HasValue) {
										if (enumValue > _updateRateConfig.MaximumRate.Value)
												return false;
								}

								// Only 1, 2, 5, 10 and 20 Hz can be chosen. Zero, Four and
								// FiveSeconds are never eligible.
								switch (enumValue) {
								case ReceiverUpdateRates.One:                 // 1 Hz
								case ReceiverUpdateRates.Two:                 // 2 Hz
								case ReceiverUpdateRates.Five:                // 5 Hz
								case ReceiverUpdateRates.Ten:                 // 10 Hz
								case ReceiverUpdateRates.Twenty:              // 20 Hz
										return true;

								default:
										return false;
								}
						}
				}
		}
}
