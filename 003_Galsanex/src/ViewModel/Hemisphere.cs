namespace Galsanex.ViewModel;

/// <summary>
/// North/South hemisphere selection for coordinate format configuration.
/// </summary>
public enum Hemisphere
{
    /// <summary>
    /// Used together with coordinate format settings to choose the sign or letter of latitudes.
    /// </summary>
    North,
    South
}
