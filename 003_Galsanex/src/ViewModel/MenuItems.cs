namespace Galsanex.ViewModel;

/// <summary>
/// A way to identify Menu Item at startup
/// </summary>
public enum MenuItems
{
    /// <summary>
    /// Identifies the menu entry to open at startup.
    /// </summary>
    Home,
    Setup,
    About,
    Search,
    New,
    Reports,
    Templates,
    Account,
    Help,
    Gnss
}
