/*
 * Reads and writes the receiver's correction source setting as one pick-list choice. Refresh asks
 * the receiver for its JDIFFX include list, maps that set of sources to a CorrectionOption, stores
 * it on the receiver as PreferredCorrection and selects the matching item. Save takes the selected
 * option and checks the ATLAS subscription. It then sets the excluded and included sources, the
 * JDIFF mode and the extra ATLAS or NTRIP settings, in that order, and finally expires the
 * receiver's active configuration. CorrectionsParameter provides the choices, which are five
 * options, with Auto removed when ExcludeAuto has been called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
    public class CorrectionConfiguration : ReceiverConfiguration
    {
        public HemisphereReceiver HemisphereReceiver { get; }

        // Its own key: 8 is SBAS, and keys must stay unique (HemisphereConfigurations).
        public CorrectionConfiguration(HemisphereReceiver hemisphereReceiver) : base(16)
        {
            HemisphereReceiver = hemisphereReceiver;
            DisplayName        = "Correction Source";
            Description        = "Sets the correction sources to use. Auto will allow less precise corrections as fallback options.";

            _correctionsParameter = new CorrectionsParameter(this);

            this.Parameters.Add(_correctionsParameter);
        }

        private readonly CorrectionsParameter _correctionsParameter;
        public CorrectionOption? CurrentCorrectionOption { get; set; }

        /// <summary>
        /// The list must be told its items changed, or a view already showing it would still offer
        /// Auto.
        /// </summary>
        public void ExcludeAuto()
        {
            _correctionsParameter.IncludeAuto = false;
            _correctionsParameter.RaiseAvailableItemsChanged();
        }

        /// <summary>
        /// Auto is checked first and only needs every Auto source to be present, so a list holding
        /// all of them plus extras still gives Auto. The other options need exactly the same
        /// members in any order. A list that matches none of these and is not empty gives Unknown.
        /// </summary>
        private static CorrectionOption DetermineCurrentCorrectionOption(List<CorrectionSourceType> includeDifferentialTypes)
        {
            if (JDiffXCommand.AutoSources.All(includeDifferentialTypes.Contains))
            {
                return CorrectionOption.Auto;
            }

            if (includeDifferentialTypes.OrderBy(x => x).SequenceEqual(
                JDiffXCommand.AtlasSources.OrderBy(y => y)))
            {
                return CorrectionOption.ATLAS;
            }


            if (includeDifferentialTypes.OrderBy(x => x).SequenceEqual(
                JDiffXCommand.NtripSources.OrderBy(y => y)))
            {
                return CorrectionOption.NTRIP;
            }
            if (includeDifferentialTypes.OrderBy(x => x).SequenceEqual(
                JDiffXCommand.SbasSources.OrderBy(y => y)))
            {
                return CorrectionOption.SBAS;
            }

            // An empty list reaches this point only if it failed to match every set checked above.
            if (!includeDifferentialTypes.Any())
            {
                return CorrectionOption.None;
            }

            return CorrectionOption.Unknown;
        }

        /// <summary>
        /// Unknown has no source list and throws, so it must never reach Save; IsEligible keeps it
        /// out of the pick list.
        /// </summary>
        private static List<CorrectionSourceType> GetCorrectionSourceTypesForSaving(CorrectionOption selectedCorrectionOption)
        {
            return selectedCorrectionOption switch
            {
                CorrectionOption.Auto => JDiffXCommand.AutoSources,
                CorrectionOption.ATLAS => JDiffXCommand.AtlasSources,
                CorrectionOption.SBAS => JDiffXCommand.SbasSources,
                CorrectionOption.NTRIP => JDiffXCommand.NtripSources,
                CorrectionOption.None => new List<CorrectionSourceType>(),
                _ => throw new ArgumentOutOfRangeException()
            };
        }


        public override async Task Refresh(IGnssReceiver receiver)
        {
            var includeJDiffXCommand = new JDiffXCommand(JDiffXCommandTypes.INCLUDE)
                                       {
                                           FailSilently = true
                                       };
            // The first attempt uses the command's default text; if it fails, the retry below
            // sends an explicit "JDIFFX,INCLUDE" text.
            var success = await receiver.SendCommandWithSilentFailure(includeJDiffXCommand)
                                        .ConfigureAwait(false);

            if (!success)
            {
                includeJDiffXCommand = new JDiffXCommand(JDiffXCommandTypes.INCLUDE, "JDIFFX,INCLUDE");
                success              = await receiver.SendCommandWithSilentFailure(includeJDiffXCommand);
            }

            // If both attempts fail, CurrentCorrectionOption keeps its earlier value instead of
            // being cleared.
            if (success)
            {
                CurrentCorrectionOption = DetermineCurrentCorrectionOption(includeJDiffXCommand.IncludeDifferentialTypes);
            }

            // A null option, meaning it was never read, is stored on the receiver as None.
            HemisphereReceiver.PreferredCorrection = CurrentCorrectionOption ?? CorrectionOption.None;

            var parameter = (CorrectionsParameter)Parameters.First();

            // Returns after the first item that matches; if none matches, for example for Unknown,
            // the selection is left unchanged.
            foreach (var x in parameter.AvailableItems)
            {
                if ((CorrectionOption)x.Item == CurrentCorrectionOption)
                {
                    parameter.SelectedItem = x;
                    return;
                }
            }
        }

        public override async Task Save(IGnssReceiver receiver)
        {
            var parameter              = (CorrectionsParameter)Parameters.First();
            var selectedCorrectionOption = (CorrectionOption)parameter.SelectedItem.Item;

            var hemisphere = receiver as HemisphereReceiver;

            // Only ATLAS is refused without a subscription; Auto is allowed and simply avoids
            // ATLAS-specific settings later.
            if (selectedCorrectionOption == CorrectionOption.ATLAS && !hemisphere.ActiveSubscription.IsAtlasSubscriptionActive)
            {
                throw new ConfigurationWarningException("An ATLAS subscription is required to use this feature.", "ATLAS subscription not found");
            }

            // Sources are set before the mode and the extra settings, and
            // ExpireActiveConfiguration runs only after all three finish.
            await SetDifferentialSources(hemisphere, selectedCorrectionOption)
                .ConfigureAwait(false);

            await SetDifferentialMode(hemisphere, selectedCorrectionOption)
                .ConfigureAwait(false);

            await ApplyExtraConfigurations(hemisphere, selectedCorrectionOption)
                .ConfigureAwait(false);

            hemisphere.ExpireActiveConfiguration();
        }

        private async Task ApplyExtraConfigurations(HemisphereReceiver receiver, CorrectionOption selectedCorrectionOption)
        {
            // && binds tighter than ||, so this is ATLAS, or Auto with an active ATLAS
            // subscription; Auto without one takes the else branch.
            var enableAtlasExtraConfiguration = selectedCorrectionOption == CorrectionOption.ATLAS ||
                                                selectedCorrectionOption == CorrectionOption.Auto &&
                                                receiver.ActiveSubscription.IsAtlasSubscriptionActive;
            if (enableAtlasExtraConfiguration)
            {
                await receiver.SendAutoJFreqCommand(true)
                              .ConfigureAwait(false);
                await receiver.SendEnableAtlasDiagnosticOutput()
                              .ConfigureAwait(false);
            }
            else
            {
                // Any choice other than ATLAS, or Auto with a subscription, turns ATLAS diagnostic
                // output off.
                await receiver.SendDisableAtlasDiagnosticOutput()
                              .ConfigureAwait(false);

                if (selectedCorrectionOption == CorrectionOption.NTRIP)
                {
                    NotificationHelper.SendUser(this,
                        new NotificationArgs("NTRIP must also be configured and activated before it will be applied.",
                                             "Configure NTRIP",
                                             Severity.Normal,
                                             NotificationActionGroup.NtripConfiguration));
                }
            }
        }

        private async Task SetDifferentialMode(HemisphereReceiver receiver, CorrectionOption selectedCorrectionOption)
        {
            string differential;
            switch (selectedCorrectionOption)
            {
                case CorrectionOption.Auto:

                    // Auto chooses LBAND when an ATLAS subscription is active and WAAS otherwise,
                    // matching the check in ApplyExtraConfigurations.
                    differential = receiver.ActiveSubscription.IsAtlasSubscriptionActive ? "LBAND" : "WAAS";
                    break;
                case CorrectionOption.ATLAS:
                    differential = "LBAND";
                    break;
                case CorrectionOption.SBAS:
                    differential = "WAAS";
                    break;
                case CorrectionOption.NTRIP:
                case CorrectionOption.None:
                    differential = "NONE";
                    break;
                // Unknown and any other value send no JDIFF command.
                default:
                    return;
            }

            // The command text is a comma, the mode and ",SAVE", for example ",WAAS,SAVE".
            var jDiffCommand = new JDiffCommand("," + differential + ",SAVE");

            await receiver.SendCommandWithSilentFailure(jDiffCommand)
                          .ConfigureAwait(false);
        }

        private async Task SetDifferentialSources(HemisphereReceiver receiver, CorrectionOption selectedCorrectionOption)
        {
            var correctionsToEnable = GetCorrectionSourceTypesForSaving(selectedCorrectionOption);
            // Every known source not being enabled is excluded, so the excluded and included lists
            // together cover AllSources.
            var correctionsToDisable = JDiffXCommand.AllSources
                                                    .Where(x => !correctionsToEnable.Contains(x))
                                                    .ToList();

            var command = new JDiffXCommand(JDiffXCommandTypes.EXCLUDE, correctionsToDisable);
            await receiver.SendCommandWithSilentFailure(command)
                          .ConfigureAwait(false);

            // None has an empty enable list, so only the exclude command is sent.
            if (selectedCorrectionOption != CorrectionOption.None)
            {
                command = new JDiffXCommand(JDiffXCommandTypes.INCLUDE, correctionsToEnable);
                await receiver.SendCommandWithSilentFailure(command)
                              .ConfigureAwait(false);
            }

            // The option is recorded whether or not the commands succeeded, because the result
            // flags are not checked.
            receiver.LastCorrectionMatchTimeStamp = null;
            CurrentCorrectionOption               = selectedCorrectionOption;
        }
    }

    /// <summary>
    /// Pick list of CorrectionOption values for CorrectionConfiguration. It gives each option its
    /// text and controls which options can be chosen.
    /// </summary>
    internal class CorrectionsParameter : EnumPickListConfigurationParameter<CorrectionOption>
    {
        // In rare cases Auto should not be allowed a selectable correction option. That can be toggled here
        internal bool IncludeAuto { get; set; } = true;

        public CorrectionsParameter(ReceiverConfiguration parent, CorrectionOption selectedItem) : base(parent, selectedItem)
        {
        }
        public CorrectionsParameter(ReceiverConfiguration parent) : base(parent)
        {
        }

        protected override string GetDescription(CorrectionOption value)
        {
            // Unknown has text so it can be displayed, even though IsEligible never lets it be
            // chosen.
            return value switch
            {
                CorrectionOption.Unknown => "Unknown",
                CorrectionOption.Auto => "Enables use of all supported correction types, with a fallback hierarchy of: \r\n1. L-band (Atlas)\r\n2. SBAS\r\n3. External RTCM\r\n4. Autonomous",
                CorrectionOption.SBAS => "Enables only SBAS correction type. Other supported correction types will not be used.",
                CorrectionOption.ATLAS => "Enables only ATLAS correction type. Other supported correction types will not be used.",
                CorrectionOption.NTRIP => "Enables CMR, RTCM2, RTCM3, RTCM_23, and ROX correction types. Ntrip must be manually enabled via 'Configurations -> NTRIP Configuration' screen",
                CorrectionOption.None => "Disables use of all correction types.",
                _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
            };
        }

        protected override string GetDisplayValue(CorrectionOption type)
        {
            return type.ToString();
        }

        /// <summary>
        /// Only Auto, SBAS, ATLAS, NTRIP and None can be chosen, with Auto also removed when
        /// IncludeAuto is false; Unknown and any other value are excluded.
        /// </summary>
        protected override bool IsEligible(PickListItem value, CorrectionOption enumValue)
        {
            if (enumValue == CorrectionOption.Auto && !IncludeAuto)
            {
                return false;
            }

            if (enumValue is CorrectionOption.Auto or CorrectionOption.SBAS or CorrectionOption.ATLAS
                              or CorrectionOption.NTRIP or CorrectionOption.None)
            {
                return true;
            }

            return false;
        }
    }
}
