/*
 * Checkbox parameter for one Hemisphere binary message, labelled ON/OFF, named after its enum
 * member and given a description chosen for that member. BinaryMessagesConfiguration reads Value
 * to match JSHOW replies and to build JBIN commands, and reads IsChecked for the on/off state.
 */
using System;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
    class HemisphereBinaryMessageParameter : CheckboxConfigurationParameter
    {
        /// <summary>
        /// Fixed at construction; it identifies which message this checkbox controls.
        /// </summary>
        public HemisphereBinaryMessages Value { get; }

        public HemisphereBinaryMessageParameter(HemisphereBinaryMessages value) : base(null, false, "ON", "OFF")
        {
            Value = value;
            DisplayName = Value.ToString();
            // Some descriptions come from resources and others are literal text, and Handler gets
            // none. Any member not listed here throws ArgumentOutOfRangeException, so a new
            // HemisphereBinaryMessages member without a case makes the BinaryMessagesConfiguration
            // constructor throw unless it is excluded there too.
            switch(value)
            {
                case HemisphereBinaryMessages.Bin1:
                    Description = Properties.Resources.Bin1Description;
                    break;
                case HemisphereBinaryMessages.Bin35:
                    Description = "BeiDou ephemeris information";
                    break;
                case HemisphereBinaryMessages.Bin36:
                    Description = "BeiDou code and carrier phase information (all frequencies)";
                    break;
                case HemisphereBinaryMessages.Bin65:
                    Description = Properties.Resources.Bin65Description;
                    break;
                case HemisphereBinaryMessages.Bin66:
                    Description = Properties.Resources.Bin66Description;
                    break;
                case HemisphereBinaryMessages.Bin76:
                    Description = Properties.Resources.Bin76Description;
                    break;
                case HemisphereBinaryMessages.Bin93:
                    Description = "SBAS ephemeris information";
                    break;
                case HemisphereBinaryMessages.Bin94:
                    Description = "Ionospheric and UTC conversion parameters";
                    break;
                case HemisphereBinaryMessages.Bin95:
                    Description = Properties.Resources.Bin95Desciption;
                    break;
                case HemisphereBinaryMessages.Bin96:
                    Description = Properties.Resources.Bin96Description;
                    break;
                case HemisphereBinaryMessages.Handler:
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }
    }
}
