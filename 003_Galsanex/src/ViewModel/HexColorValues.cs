namespace Galsanex.ViewModel;

/// <summary>
/// Named colours as the hex strings the view models hand to the views.
/// </summary>
public static class HexColorValues
{
    /// <summary>
    /// The dark grey of idle items (the NTRIP profile list shows idle profiles in it).
    /// </summary>
    public const string Gray5 = "#5f5f5f";
}
