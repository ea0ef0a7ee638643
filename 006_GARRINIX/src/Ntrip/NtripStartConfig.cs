/*
 * Provides the start/stop button for the NTRIP correction connection. Pressing it runs
 * ToggleNtrip. When not connected, this connects the NtripController using the caster settings,
 * the mount point chosen in NtripMountPointsConfig and the receiver's TLS setting; when connected,
 * it disconnects. The button's checked state and label follow the controller's State through its
 * StateChanged and Disconnected events. The section is enabled only while the mount point section
 * is valid and has no pending changes.
 */
using System;
using System.Threading.Tasks;

using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;

using GARRINIX.Properties;

namespace GARRINIX.Ntrip
{
    public class NtripStartConfig : ReceiverConfiguration
    {
        public const int NtripStartConfigKey = -2147483645;

        private readonly NtripController _controller;
        private readonly NtripConfiguration _ntripConfig;
        private readonly NtripMountPointsConfig _mountPointConfig;

        public NtripStartConfig(NtripController controller, NtripConfiguration ntripConfig, NtripMountPointsConfig mountPointConfig) : base(NtripStartConfigKey)
        {
            _controller = controller;
            _ntripConfig = ntripConfig;
            _mountPointConfig = mountPointConfig;
            DisplayName = Resources.NTRIPConnection;
            
            // The button must remain the first parameter, because StartButtonParameter reads
            // Parameters[0].
            Parameters.Add(new ButtonConfigurationParameter(Resources.StartNTRIP, ButtonConfigurationParameter.New(ToggleNtrip, Resources.Start), true));

            IsEnabled = _mountPointConfig.IsValid;
            _mountPointConfig.HasChangesChanged += MountPointConfigOnHasChangesChanged;

            _controller.Disconnected += OnNtripControllerDisconnected;
            _controller.StateChanged += OnNtripStateChanged;
        }

        private void MountPointConfigOnHasChangesChanged(object sender, HasChangesArgs e)
        {
            // Re-evaluated only when the mount point section's change state flips.
            IsEnabled = !e.HasChanges && _mountPointConfig.IsValid;
        }

        private void OnNtripStateChanged(object sender, EventArgs e)
        {
            InvalidateButton();
        }

        private void OnNtripControllerDisconnected(object sender, NtripStreamDisconnectedEventArgs ntripStreamDisconnectedEventArgs)
        {
            InvalidateButton();
        }

        private void InvalidateButton()
        {
            // Checked while the controller is Connecting or has CorrectionsApplied; any other
            // state shows the Start label.
            StartButtonParameter.IsChecked = _controller.State == NtripState.CorrectionsApplied || _controller.State == NtripState.Connecting;
            StartButtonParameter.Label = StartButtonParameter.IsChecked ? Resources.StopNTRIP : Resources.StartNTRIP;
        }

        public ButtonConfigurationParameter StartButtonParameter => (ButtonConfigurationParameter)Parameters[0];

        private void OnNtripValidChanged(object sender, EventArgs e)
        {
            IsEnabled = _mountPointConfig.IsValid && _ntripConfig.IsValid;
        }

        public async Task ToggleNtrip(IGnssReceiver obj)
        {
            try
            {
                if (!_controller.Connected)
                {
                    _controller.Logger.Info("User starting NTRIP");
                    StartButtonParameter.Label = Resources.Starting_;
                    // Basic authentication is used when either field is filled; only when both are
                    // blank is the type None.
                    var authType = string.IsNullOrWhiteSpace(_ntripConfig.UsernameParameter.Value) && string.IsNullOrWhiteSpace(_ntripConfig.PasswordParameter.Value) ? NTripAuthenticationType.None : NTripAuthenticationType.Basic;
                    var networkCredential = new System.Net.NetworkCredential(_ntripConfig.UsernameParameter.Value, _ntripConfig.PasswordParameter.Value);
                    try
                    {
                        // TLS is on only when the receiver returns an NtripUseTlsConfiguration
                        // whose checkbox is checked; a null or different result gives false.
                        await _controller.Connect(_ntripConfig.HostAddress,
                            _ntripConfig.Port, _mountPointConfig.SelectedMountPoint,
                            authType, networkCredential, _ntripConfig.SendGgaParameter.IsChecked, _ntripConfig.CasterParameter.Value,
                            obj.GetConfiguration(NtripUseTlsConfiguration.NtripUseTlsConfigurationKey) is NtripUseTlsConfiguration { UseTlsSslParameter.IsChecked: true });
                    }
                    catch (Exception ex)
                    {
                        // Restores the Start label before rethrowing, so the button does not keep
                        // showing Starting.
                        StartButtonParameter.Label = Resources.StartNTRIP;
                        _controller.Logger.Error(ex.Message, ex);
                        throw;
                    }
                }
                else
                {
                    _controller.Logger.Info("User disconnecting NTRIP");
                    _controller.Disconnect();
                }
            }
            finally
            {
                // Runs on every path, so the button ends up matching the controller's actual State
                // even after a failed connect.
                InvalidateButton();
            }
        }

        /// <summary>
        /// Reads nothing from the receiver; the button state is driven by controller events
        /// instead.
        /// </summary>
        public override Task Refresh(IGnssReceiver receiver)
        {
            return Task.CompletedTask;
        }
    }
}
