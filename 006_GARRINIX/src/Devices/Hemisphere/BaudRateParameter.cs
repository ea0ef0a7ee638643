/*
 * Pick-list parameter for serial baud rates that shows each rate as a number and hides Unspecified
 * and B4800.
 */
using GARRINIX.Devices.Configurations;


namespace GARRINIX.Devices.Hemisphere
{
    class BaudRateParameter : EnumPickListConfigurationParameter<BaudRate>
    {
        public BaudRateParameter(ReceiverConfiguration parent) : base(parent)
        {

        }
     
        protected override string GetDisplayValue(BaudRate type)
        {
            // Labels each item with the member's underlying integer, not its name.
            return ((int)type).ToString();
        }

        protected override bool IsEligible(PickListItem value, BaudRate enumValue)
        {
            // Unspecified and B4800 are refused before the base rules run, so neither is listed
            // even where the base would accept it.
            if (enumValue == BaudRate.Unspecified)
                return false;
            if (enumValue == BaudRate.B4800)
                return false;
            return base.IsEligible(value, enumValue);
        }
    }
}
