namespace Galsanex.ViewModel.Georeferencing;

/// <summary>
/// How the user is supplying the lat/lon for the currently active GCP. Drives which sub-UI the
/// georeference wizard shows in the Map step toolbar, and whether GPS capture
/// (which only fires in <see cref="GcpInputMethod.UseGps"/>) overwrites the user's coordinate.
/// </summary>
public enum GcpInputMethod
{
    /// <summary>
    /// Default: clicking on the wizard's local map drops the lat/lon at the click point. Typed coordinate
    /// entry and GPS should never override this point unless the user explicitly switches to GPS.
    /// </summary>
    PickOnMap = 1,

    /// <summary>
    /// User opened the dialog to type lat/lon directly. Map tap still records the pixel and adds
    /// a marker, but the typed lat/lon isn't overwritten by the tap.
    /// </summary>
    EnterCoordinates = 2,

    /// <summary>
    /// User opted into GPS-driven coords. The next GNSS fixes overwrite the lat/lon until the user
    /// switches back to pick or types a fix.
    /// </summary>
    UseGps = 3,

    /// <summary>
    /// User's locked in a project record as the spatial source. Map tap still records the pixel
    /// to pair the click with the record's coords, but the record's coords win and don't change.
    /// </summary>
    PickRecord = 4
}
