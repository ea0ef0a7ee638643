namespace Galsanex.Model;

/// <summary>
/// When cloud sync happens: never, on demand, for the active project, or through a background
/// service.
/// </summary>
public enum CloudSyncBehavior
{
    None,
    Manual,
    ActiveProject,
    BackgroundService,
    /// <summary>
    /// Stored by older versions; no longer offered as a choice.
    /// </summary>
    LegacyOnDemand
}
