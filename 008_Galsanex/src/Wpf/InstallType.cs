using System.Diagnostics.CodeAnalysis;

namespace Galsanex.Wpf;

/// <summary>
/// The installation, maintenance or removal setup activity.
/// </summary>
[SuppressMessage("Globalization", "CA1720:Identifier \'int\' contains type name", Justification = "Virtually all enum implementations are int based.")]
public enum InstallType
{
    /// <summary>
    /// Install the product.
    /// </summary>
    Install = 0,

    /// <summary>
    /// Maintain the product.
    /// </summary>
    Upgrade = 1,

    /// <summary>
    /// Repair the product.
    /// </summary>
    Repair = 2,

    /// <summary>
    /// Install over a newer version of the product.
    /// </summary>
    Downgrade = 3,

    /// <summary>
    /// Uninstall the product.
    /// </summary>
    Uninstall = 4
}
