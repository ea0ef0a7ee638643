namespace Galsanex.ViewModel.Georeferencing;

/// <summary>
/// Wizard step the user is currently working on. Drives which GCPs are visible on the map (only the
/// active step's set, so the user isn't bombarded with all markers at once) and which toolbar
/// affordances are available.
///
/// <para>The order is fixed: pick all image-pixel anchors first (so the user can see the neatline crop
/// before worrying about lat/lon), then walk through the map positions, then review and finish.</para>
/// </summary>
public enum GeoreferenceStep
{
    /// <summary>
    /// Steps are walked in this order, and only the active step's GCPs are shown.
    /// </summary>
    PickImagePoint,
    SetMapPosition,
    Review
}
