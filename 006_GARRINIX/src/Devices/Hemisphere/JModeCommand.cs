/*
 * Turns receiver modes on or off with JMODE commands, queries which modes are enabled, and
 * describes each mode for a checkbox setting. A mode command starts as "<MODE>,YES", and setting
 * IsDisabled rewrites it to NO. The parameterless constructor sends a bare query, and its reply
 * fields are collected into EnabledModes. JModeParameter maps each JMode to localized display
 * text.
 */
using System;
using System.Collections.Generic;
using LorroMex.Logging;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
    internal class JModeCommand : HemisphereAsciiCommand
    {
        public const string JModePrefix = "JMODE";
        private readonly JMode _mode;
        private bool _isDisabled;
        private readonly bool _query;
        
        /// <summary>
        /// Filled only in query mode. Nothing here clears it, so parsing a second reply appends to
        /// the first.
        /// </summary>
        public List<JMode> EnabledModes = new List<JMode>();

        /// <summary>
        /// The mode name is upper-cased, so JMode.GloFix sends "$JMODE,GLOFIX,YES\r\n".
        /// </summary>
        public JModeCommand(JMode mode) : base("JMODE," + mode.ToString().ToUpperInvariant(), 
            "$JMODE," + mode.ToString().ToUpperInvariant() + ",YES\r\n")
        {
            _mode = mode;

            FixedResponse = "$>\r\n";
        }

        /// <summary>
        /// Query form: _mode keeps its default value here, and IsDisabled would build its command
        /// from that value.
        /// </summary>
        public JModeCommand() : base("JMODE", "$JMODE\r\n")
        {
            _query = true;
        }
        
        public bool IsDisabled
        {
            get => _isDisabled;
            set
            {
                // Setting the flag also rewrites the command text, so the value set last decides
                // whether YES or NO is sent.
                _isDisabled = value; string isDisabledArg;
                if (this._isDisabled)
                {
                    isDisabledArg = "NO" ;
                }
                else
                {
                    isDisabledArg = "YES";
                }
                UpdateCommand("$JMODE," + this._mode.ToString().ToUpperInvariant() + "," + isDisabledArg + "\r\n");
            }
        }

        public JModeCommand AsDisabled()
        {
            IsDisabled = true;
            return this;
        }

        protected override bool OnFieldParsed(string fieldData, 
            int fieldIndex, 
            ILogger logger)
        {
            // Replies to the bare query are parsed as mode names; replies to a mode command carry
            // YES or NO.
            if (_query)
            {
                return ParseQueryResponse(fieldData, fieldIndex, logger);
            }

            // YES or NO is applied through IsDisabled, which also rewrites the outgoing command.
            // Any other text is ignored and still returns true.
            if (fieldData == "YES")
            {
                IsDisabled = false;
            }
            else if (fieldData == "NO")
            {
                IsDisabled = true;
            }
            
            return true;
        }

        private bool ParseQueryResponse(string fieldData, 
            int fieldIndex, 
            ILogger logger)
        {
            // The match ignores case, so "glofix" matches GloFix. Unknown names are logged at
            // debug level and return false.
            if (Enum.TryParse(fieldData, true, out JMode mode))
            {
                EnabledModes.Add(mode);
                return true;
            }
            
            logger.Debug($"ParseQueryResponse: Parse failed, fieldData = {fieldData}");
            
            return false;
        }
    }

    /// <summary>
    /// Holds one JMode and gives it the display name and description used by the checkbox setting.
    /// </summary>
    internal class JModeParameter : CheckboxConfigurationParameter
    {
        public JModeParameter(JMode value) : base(null, false, "ON", "OFF")
        {
            Value = value;

            // Value is set before the switch because the switch reads it. A JMode without a case
            // throws, so a new mode needs an entry here.
            switch (Value)
            {
                case JMode.Base:
                    DisplayName = Resources.Base;
                    Description = Resources.BaseDescription;
                    break;
                case JMode.FixLoc:
                    DisplayName = Resources.FixLocMode;
                    Description = Resources.FixLocModeDescription;
                    break;
                case JMode.Forest:
                    DisplayName = Resources.Forest;
                    Description = Resources.ForestModeDescription;
                    break;
                case JMode.GloFix:
                    DisplayName = Resources.GlofixMode;
                    Description = Resources.GloFixModeDescription;
                    break;
                case JMode.GpsOnly:
                    DisplayName = Resources.GpsOnlyMode;
                    Description = Resources.GpsOnlyModeDescription;
                    break;
                case JMode.GloOff:
                    DisplayName = Resources.GpsOnlyMode;
                    Description = Resources.GpsOnlyModeDescription;
                    break;
                case JMode.L1Only:
                    DisplayName = Resources.L1OnlyMode;
                    Description = Resources.L1OnlyModeDescription;
                    break;
                case JMode.Mixed:
                    DisplayName = Resources.MixedMode;
                    Description = Resources.MixedModeDescription;
                    break;
                case JMode.NullNmea:
                    DisplayName = Resources.NullNmeaMode;
                    Description = Resources.NULLNmeaModeDescription;
                    break;
                case JMode.SbasNoRtk:
                    DisplayName = Resources.SBASNoRtkMode;
                    Description = Resources.SBASNoRtkDescription;
                    break;
                case JMode.SbasR:
                    DisplayName = Resources.SbasRanging;
                    Description = Resources.SBASRangingDescription;
                    break;
                case JMode.SureTrack:
                    DisplayName = Resources.SureTrack;
                    Description = Resources.SureTrackDescription;
                    break;
                case JMode.TimeKeep:
                    DisplayName = Resources.NMEATimeKeep;
                    Description = Resources.NmeaTimeKeepDescription;

                    break;
                case JMode.Tunnel:
                    DisplayName = Resources.TunnelMode;
                    Description = Resources.TunnelModeDescription;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public JMode Value { get; }
    }
}
