using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Ntrip
{
    /// <summary>
    /// Whether the caster connection uses TLS/SSL; registered with the receiver's other NTRIP
    /// configurations, and set from the NTRIP profile when the profile is toggled.
    /// </summary>
    public class NtripUseTlsConfiguration : ReceiverConfiguration
    {
        /// <summary>
        /// Its own key beside the caster, mount point and start configurations (int.MinValue + 1..3).
        /// </summary>
        public const int NtripUseTlsConfigurationKey = int.MinValue + 4;

        public NtripUseTlsConfiguration() : base(NtripUseTlsConfigurationKey)
        {
            DisplayName = "TLS/SSL";
            // Off unless the profile asks for it.
            Parameters.Add(new CheckboxConfigurationParameter("Use TLS/SSL", false));
        }

        public CheckboxConfigurationParameter UseTlsSslParameter => (CheckboxConfigurationParameter)Parameters[0];

        /// <summary>
        /// Nothing is read from the receiver; the value comes from the NTRIP profile.
        /// </summary>
        public override Task Refresh(IGnssReceiver receiver)
        {
            return Task.CompletedTask;
        }
    }
}
