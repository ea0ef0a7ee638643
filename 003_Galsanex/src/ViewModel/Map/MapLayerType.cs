namespace Galsanex.ViewModel.Map;

/// <summary>
/// Kinds of map layer. Only the Default member is the basemap.
/// </summary>
public enum MapLayerType
{
    Default, // Basemap there is only 1 basemap no dynamic texture loading with basemaps anymore
    Online, // overlay
    Offline, // overlay
    RecordType, // special overlay,
    ProjectSetting, // special overlay
}
