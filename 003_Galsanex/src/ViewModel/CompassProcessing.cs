namespace Galsanex.ViewModel;

/// <summary>
/// Enum to determine if and how the compass is processed by the Tracker
/// </summary>
public enum CompassProcessing
{
    /// <summary>
    /// Disabled, Compass will not be processed
    /// </summary>
    Disable = -1,

    /// <summary>
    /// Default, only processes compass if within defaults
    /// </summary>
    Default = 0,

    /// <summary>
    /// Allow unreliable, processes compass but allows the user to override an error
    /// </summary>
    AllowUnreliable = 1,

    /// <summary>
    /// Always, always processes the compass
    /// </summary>
    Always = 2
}
