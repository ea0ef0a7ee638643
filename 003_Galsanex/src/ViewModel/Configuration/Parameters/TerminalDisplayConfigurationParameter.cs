/*
 * A configuration parameter that carries the latest chunk of terminal output. Every assignment to
 * TerminalDisplayText raises TerminalDisplayTextChanged, even when the text repeats, so each
 * incoming chunk reaches listeners.
 */
using System;
using GARRINIX.Devices.Configurations;

namespace Galsanex.ViewModel.Configuration.Parameters
{
    /// <summary>
    /// A <see cref="ConfigurationParameter"/> for displaying terminal output.
    /// </summary>
    public class TerminalDisplayConfigurationParameter : ConfigurationParameter
    {
        private string? _terminalDisplayText;

        /// <summary>
        /// The parameter is tagged with the Terminal type; the display name is the only other
        /// input.
        /// </summary>
        public TerminalDisplayConfigurationParameter(string displayName) : base(ConfigurationParameterType.Terminal)
        {
            DisplayName = displayName;
        }

        public string? TerminalDisplayText
        {
            get => _terminalDisplayText;
            set
            {
                // There is no equality check, so identical consecutive text still notifies.
                _terminalDisplayText = value;
                NotifyTerminalDisplayTextChanged();
            }
        }

        private void NotifyTerminalDisplayTextChanged()
        {
            TerminalDisplayTextChanged?.Invoke(this, EventArgs.Empty);
        }
        
        public event EventHandler? TerminalDisplayTextChanged;
    }
}
