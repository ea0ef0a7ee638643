namespace Galsanex.Services;

/// <summary>
/// Abstracts whether interactive sign-in can be shown.
/// </summary>
public interface IInteractiveSignInHost
{
    /// <summary>
    /// Whether the host is currently running on a surface that can present an interactive
    /// Microsoft sign-in. False on headless targets so the CLI can degrade gracefully.
    /// </summary>
    Task<bool> CanPresentSignInAsync();
    /// <summary>
    /// Raised when the host returns to the foreground.
    /// </summary>
    event System.EventHandler Foregrounded;
}
