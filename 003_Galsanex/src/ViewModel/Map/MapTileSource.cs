namespace Galsanex.ViewModel.Map;

/// <summary>
/// No explicit values are set, so each member's number comes from its position. Add new members at
/// the end to keep existing numbers.
/// </summary>
public enum MapTileSource
{
    BingHybrid,     // Bing Aerial Extreme. Bing Aerials + Roads
    BingMapsRoad,   // Bing Road Maps
    BingAerial,     // Bing Aerial
    OpenStreetMap,  // Open Street Maps
    OpenTopoMap,    // Topo Maps
    Esri,           // Esri
    Custom,          // User Uploaded tile set
    GoogleSatellite,
    GoogleRoad,
    GoogleHybrid,
    GoogleTerrain,
    USGS,
    MapTilerSat,
    MapTilerStreets,
    MapTilerHybrid,
    MapTilerDark,
    MapTilerOutdoor,
    MapTilerBasic,
    MapTilerLandscape,
    MapTilerTopo,
    MapTilerBackdrop,
    HereNight,
    HereSatellite,
    HereStreet,
    HereTopo,
    StadiaSmooth,
    StadiaDark,
    StadiaSatellite,
    StadiaStreet,
    StadiaToner
}
