/*
 * Provides the single editable parameter for naming an NTRIP profile, a string that starts empty
 * and is checked by ValidateProfileName.
 */
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;

namespace Galsanex.ViewModel.Configuration
{
    public class NtripProfileEntryConfiguration : ReceiverConfiguration
    {
        /// <summary>
        /// Uses int.MinValue as its key, the same value NtripProfileConfiguration uses.
        /// </summary>
        public const int NtripProfileConfigurationKey = int.MinValue;
        public NtripProfileEntryConfiguration() : base(NtripProfileConfigurationKey)
        {
            NtripProfileName = new StringConfigurationParameter("NTRIP Profile Name", ValidateProfileName, true)
            {
                Description = "Add or edit profile name",
                Value = string.Empty
            };

            Parameters.Add(NtripProfileName);
        }

        public StringConfigurationParameter NtripProfileName { get; }

        /// <summary>
        /// The profile name is not a receiver value, so refresh reads nothing.
        /// </summary>
        public override Task Refresh(IGnssReceiver receiver)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Accepts any non-empty string, so a whitespace-only name such as " " passes while null
        /// and "" fail.
        /// </summary>
        private bool ValidateProfileName(string arg)
        {
            return !string.IsNullOrEmpty(arg);
        }
    }
}
