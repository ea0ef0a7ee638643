/*
 * Lists kinds of offline map data; Unknown, being zero, is the default.
 */
namespace Galsanex.ViewModel.Map;

public enum OfflineType
{
    Unknown,
    MBTile,
    Image,
    Shape,
    KmlKmz,
    Csv
}
