namespace Galsanex.ViewModel;

/// <summary>
/// A list of file formats that the application can understand
/// </summary>
public enum FileFormats
{
    /// <summary>
    /// Each value names a family of files the app can read, and Any means no restriction on the
    /// picker.
    /// </summary>
    Pdf,
    Excel,
    Json,
    Database,
    KmlKmz,
    Csv,
    MbTiles,
    ImageFiles,
    Shape,
    RecordTypeFiles,
    OfflineReferenceLayer,
    Txt,
    Any,
    Geopackage,
    AttachmentsZip,
    Dxf,
    GeoImage,
    GeoJson,
    FileGeoDatabase
}
