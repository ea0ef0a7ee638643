/*
 * Holds one terminal-display parameter for the NTRIP diagnostic log under a fixed key; refreshing
 * it reads nothing from the receiver.
 */
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using System.Threading.Tasks;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.ViewModel.Configuration
{
    public class NtripDiagnosticsConfiguration : ReceiverConfiguration
    {
        public const int NtripProfileConfigurationKey = -2147483642;

        public NtripDiagnosticsConfiguration() : base(NtripProfileConfigurationKey)
        {
            NtripTerminal = new TerminalDisplayConfigurationParameter(Properties.StringResources.Config_NtripDiagnosticLog);
            // Registers the terminal in the base Parameters collection, in addition to exposing it
            // through NtripTerminal.
            Parameters.Add(NtripTerminal);
        }

        public TerminalDisplayConfigurationParameter NtripTerminal { get; }

        public override Task Refresh(IGnssReceiver receiver)
        {
            // Returns an already-completed task, so callers that await it continue at once.
            return Task.CompletedTask;
        }
    }
}
