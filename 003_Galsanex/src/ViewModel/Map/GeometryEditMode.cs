namespace Galsanex.ViewModel.Map;

/// <summary>
/// How the user is currently editing a geometry: by GPS, by placing a manual target, or with the mouse.
/// </summary>
public enum GeometryEditMode
{
    /// <summary>
    /// Edit method last in use, kept as LastEditMode.
    /// </summary>
    Gps,
    ManualTarget,
    MouseEdit
}
