namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    /// Keys of the Hemisphere configurations that are looked up by kind (HemisphereConfigurations).
    /// </summary>
    public enum ConfigurationType
    {
        ResetReceiverConfiguration = 7,
        ReceiverTalkerConfiguration = 9,

        /// <summary>
        /// Same value as NtripConfiguration.NtripConfigurationKey.
        /// </summary>
        Ntrip = int.MinValue + 1
    }
}
