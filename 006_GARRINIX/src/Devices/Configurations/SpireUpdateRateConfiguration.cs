using System.Linq;

namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    /// Update rate of the Spire receiver: the u-blox update rate whose choices can be capped by
    /// <see cref="SpireUpdateRateParameter.MaximumRateOverride"/>.
    /// </summary>
    public class SpireUpdateRateConfiguration : Ublox.UpdateRateConfiguration
    {
        public SpireUpdateRateConfiguration()
        {
            Parameters.Clear();
            Parameter = new SpireUpdateRateParameter(this);
            Parameters.Add(Parameter);
        }

        public new SpireUpdateRateParameter Parameter { get; }

        public class SpireUpdateRateParameter : ReceiverUpdateRateParameter
        {
            public SpireUpdateRateParameter(Ublox.UpdateRateConfiguration parent) : base(parent)
            {
            }

            /// <summary>
            /// Rates above this one are not offered.
            /// </summary>
            public ReceiverUpdateRates? MaximumRateOverride { get; set; }

            protected override bool IsEligible(PickListItem value, ReceiverUpdateRates enumValue)
            {
                if (MaximumRateOverride.HasValue && enumValue > MaximumRateOverride.Value) return false;
                return base.IsEligible(value, enumValue);
            }
        }
    }
}
