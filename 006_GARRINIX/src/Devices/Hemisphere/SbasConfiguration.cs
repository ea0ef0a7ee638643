/*
 * Exposes the receiver's SBAS correction mode as a single pick-list setting. Refresh copies the
 * receiver's current mode into the list's selection, and Save sends the selected mode back to the
 * receiver. Both methods cast the receiver to HemisphereReceiver, so any other receiver type
 * causes an InvalidCastException. The pick-list type builds each entry's text from resource
 * strings and, for a regional system, from the PRN numbers in SbasCluster.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
		public class SbasConfiguration : ReceiverConfiguration
		{
				public SbasConfiguration () : base (HemisphereConfigurations.SBAS)
				{
						DisplayName = Resources.SBASSatelliteAckronym;
						Description = Resources.SBASDescription;

						Parameters.Add (new SbasParameter (this));
				}

				public override Task Refresh (IGnssReceiver receiver)
				{
						var hemisphereReceiver = (HemisphereReceiver)receiver;

						var mode = hemisphereReceiver.SbasCorrectionMode;

						// The constructor adds only this parameter, so the first entry is the SBAS
						// list.
						var satelliteParameter = (SbasParameter)Parameters.First ();

						// The first item whose enum value equals the receiver's mode is selected.
						// If no item matches, the earlier selection stays as it was.
						foreach (var item in satelliteParameter.AvailableItems) {
								if ((SBAS)item.Item == mode) {
										satelliteParameter.SelectedItem = item;
										break;
								}
						}

						return Task.CompletedTask;
				}

				public override async Task Save (IGnssReceiver receiver)
				{
						var hemisphereReceiver = (HemisphereReceiver)receiver;

						var satelliteParameter = (SbasParameter)Parameters.First ();

						// Expects an item to be selected, because SelectedItem.Item is read
						// directly.
						await hemisphereReceiver.ConfigureSbasCorrectionMode ((SBAS)satelliteParameter.SelectedItem.Item)
										.ConfigureAwait (false);
				}
		}

		class SbasParameter : EnumPickListConfigurationParameter<SBAS>
		{
				public SbasParameter (ReceiverConfiguration parent, SBAS selectedItem) : base (parent, selectedItem)
				{
				}

				public SbasParameter (ReceiverConfiguration parent) : base (parent)
				{
				}

				/// <summary>
				/// For each regional system, the resource text is filled with that system's PRN
				/// numbers, joined by the UI culture's list separator. With a "," separator, EGNOS
				/// gives "136,123,126". An SBAS value not listed here throws
				/// ArgumentOutOfRangeException.
				/// </summary>
				protected override string GetDescription (SBAS value) =>
						value switch {
								SBAS.Auto => Resources.AutoSBASDescription,
								SBAS.EGNOS => string.Format (
										Resources.EgnosDescription,
										string.Join (
												CultureInfo.CurrentUICulture.TextInfo.ListSeparator,
												SbasCluster.Egnos.PrnCodes)),
								SBAS.GAGAN => string.Format (
										Resources.GaganDescription,
										string.Join (
												CultureInfo.CurrentUICulture.TextInfo.ListSeparator,
												SbasCluster.Gagan.PrnCodes)),
								SBAS.MSAS => string.Format (
										Resources.MsasDescription,
										string.Join (
												CultureInfo.CurrentUICulture.TextInfo.ListSeparator,
												SbasCluster.Msas.PrnCodes)),
								SBAS.SDCM => string.Format (
										Resources.SdcmDescription,
										string.Join (
												CultureInfo.CurrentUICulture.TextInfo.ListSeparator,
												SbasCluster.Sdcm.PrnCodes)),
								SBAS.SouthPAN => string.Format (
										Resources.SpanDescription,
										string.Join (
												CultureInfo.CurrentUICulture.TextInfo.ListSeparator,
												SbasCluster.Span.PrnCodes)),
								SBAS.WAAS => string.Format (
										Resources.WAASDescription,
										string.Join (
												CultureInfo.CurrentUICulture.TextInfo.ListSeparator,
												SbasCluster.Waas.PrnCodes)),
								SBAS.None => Resources.SbasNoneDescription,
								_ => throw new ArgumentOutOfRangeException (nameof (value), value, null)
						};

				protected override string GetDisplayValue (SBAS type) => type.ToString ();
		}
}
