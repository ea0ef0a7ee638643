namespace DorneBex.Core
{
    /// <summary>
    /// The platform names the cloud services know.
    /// </summary>
    public enum PlatformType
    {
        Android,
        iOS,
        Windows,
        MacOS,
    }
}
