/*
 * Pick-list parameter for battery report rates, labelled with each rate's ToDisplayString text and
 * limited to values defined in BatteryReportRate.
 */
using System;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
    public class BatteryReportRateParameter : EnumPickListConfigurationParameter<BatteryReportRate>
    {
        public BatteryReportRateParameter(ReceiverConfiguration parent, BatteryReportRate selectedItem) : base(parent, selectedItem)
        {
        }
        public BatteryReportRateParameter(ReceiverConfiguration parent) : base(parent)
        {
        }

        protected override string GetDisplayValue(BatteryReportRate type)
        {
            return type.ToDisplayString();
        }

        protected override bool IsEligible(PickListItem value, BatteryReportRate enumValue)
        {
            // Enum.IsDefined drops any cast value not named in the enum; the PickListItem argument
            // is not consulted.
            return Enum.IsDefined(typeof(BatteryReportRate), enumValue);
        }
    }
}
