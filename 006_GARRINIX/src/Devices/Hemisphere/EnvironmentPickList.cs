/*
 * Provides the receiver environment pick list by mapping each of the four ReceiverEnvironment
 * values to a display name and a description taken from the Resources strings. Any other value
 * throws ArgumentOutOfRangeException.
 */
using System;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
    public  class EnvironmentPickList : EnumPickListConfigurationParameter<ReceiverEnvironment>
    {
        public EnvironmentPickList( ReceiverConfiguration parent) : base(parent)
        {
        }

        protected override string GetDisplayValue(ReceiverEnvironment type)
        {
            return type switch
            {
                ReceiverEnvironment.OpenSky => Resources.OpenSky,
                ReceiverEnvironment.Forest  => Resources.Forest,
                ReceiverEnvironment.Fast    => Resources.Fast,
                ReceiverEnvironment.Custom  => Resources.Custom,
                _                           => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }
        /// <summary>
        /// Each description comes from its own Resources string, separate from the display name
        /// above, and uses the same four cases.
        /// </summary>
        protected override string GetDescription(ReceiverEnvironment value)
        {
            return value switch
            {
                ReceiverEnvironment.OpenSky => Resources.OpenSkyDescription,
                ReceiverEnvironment.Forest  => Resources.ForestEnvironmentDescription,
                ReceiverEnvironment.Fast    => Resources.FastDescription,
                ReceiverEnvironment.Custom  => Resources.CustomEnvironmentDescription,
                _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
            };
        }


    }
}
