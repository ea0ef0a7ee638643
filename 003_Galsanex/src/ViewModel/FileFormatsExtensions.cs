/*
 * Maps FileFormats values to and from what the file UI needs: a localized name, an icon, the
 * format of a picked file's extension, and two tests on coordinate-system handling. The mappings
 * are separate switches, so a new format has to be added to each of them. A value left out falls
 * back to its enum name, the generic icon or Any. The extension lookup tries the picker filters in
 * a fixed order and takes the first match, so GeoJson is tried before plain Json. It never yields
 * ImageFiles, AttachmentsZip, OfflineReferenceLayer, RecordTypeFiles or FileGeoDatabase. Both
 * coordinate-system tests answer false for null; GeoJson offers a coordinate system choice and
 * Json does not.
 */
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel;

/// <summary>
/// Names and icons of the <see cref="FileFormats"/> as the export menu shows them.
/// </summary>
public static class FileFormatsExtensions
{
    /// <summary>
    /// ImageFiles and GeoImage share one display string, so two menu entries can read the same. Any
    /// value without a case shows its enum name untranslated.
    /// </summary>
    public static string ToDisplayText(this FileFormats format) => format switch
    {
        FileFormats.Pdf => StringResources.FileFormat_Pdf,
        FileFormats.Excel => StringResources.FileFormat_Excel,
        FileFormats.Json => StringResources.FileFormat_Json,
        FileFormats.Database => StringResources.FileFormat_Database,
        FileFormats.KmlKmz => StringResources.FileFormat_KmlKmz,
        FileFormats.Csv => StringResources.FileFormat_Csv,
        FileFormats.MbTiles => StringResources.FileFormat_MbTiles,
        FileFormats.ImageFiles => StringResources.FileFormat_Image,
        FileFormats.Shape => StringResources.FileFormat_Shapefile,
        FileFormats.RecordTypeFiles => StringResources.FileFormat_RecordTypes,
        FileFormats.OfflineReferenceLayer => StringResources.FileFormat_MapLayer,
        FileFormats.Txt => StringResources.FileFormat_Txt,
        FileFormats.Geopackage => StringResources.FileFormat_GeoPackage,
        FileFormats.AttachmentsZip => StringResources.FileFormat_Attachments,
        FileFormats.Dxf => StringResources.FileFormat_Dxf,
        FileFormats.GeoImage => StringResources.FileFormat_Image,
        FileFormats.GeoJson => StringResources.FileFormat_GeoJson,
        FileFormats.FileGeoDatabase => StringResources.FileFormat_FileGeodatabase,
        _ => format.ToString(),
    };

    /// <summary>
    /// The format a file extension (or file name) belongs to; Any when no format takes it.
    /// </summary>
    public static FileFormats ToFileFormats(this string extension) => extension switch
    {
        _ when FilePickerFilter.Pdf.MatchesExtension(extension) => FileFormats.Pdf,
        _ when FilePickerFilter.Excel.MatchesExtension(extension) => FileFormats.Excel,
        _ when FilePickerFilter.KeyholeMarkup.MatchesExtension(extension) => FileFormats.KmlKmz,
        _ when FilePickerFilter.Csv.MatchesExtension(extension) => FileFormats.Csv,
        _ when FilePickerFilter.MapBoxVectorTile.MatchesExtension(extension) => FileFormats.MbTiles,
        _ when FilePickerFilter.GeoImage.MatchesExtension(extension) => FileFormats.GeoImage,
        _ when FilePickerFilter.Shp.MatchesExtension(extension) => FileFormats.Shape,
        _ when FilePickerFilter.Text.MatchesExtension(extension) => FileFormats.Txt,
        _ when FilePickerFilter.GeoPackage.MatchesExtension(extension) => FileFormats.Geopackage,
        _ when FilePickerFilter.Dxf.MatchesExtension(extension) => FileFormats.Dxf,
        _ when FilePickerFilter.GeoJson.MatchesExtension(extension) => FileFormats.GeoJson,
        _ when FilePickerFilter.Json.MatchesExtension(extension) => FileFormats.Json,
        _ when FilePickerFilter.ProjectFile.MatchesExtension(extension) => FileFormats.Database,
        _ => FileFormats.Any,
    };

    /// <summary>
    /// Database and RecordTypeFiles have no case and get the generic icon. Json and GeoJson share
    /// the JSON icon, MbTiles and OfflineReferenceLayer share the map-layer icon, and ImageFiles
    /// and GeoImage share the image icon.
    /// </summary>
    public static AppIcon ToIcon(this FileFormats format) => format switch
    {
        FileFormats.Pdf => AppIcon.PdfFile,
        FileFormats.Excel => AppIcon.ExcelFile,
        FileFormats.Json => AppIcon.JsonFile,
        FileFormats.KmlKmz => AppIcon.Kml,
        FileFormats.Csv => AppIcon.DelimitedFile,
        FileFormats.MbTiles => AppIcon.MapLayer,
        FileFormats.ImageFiles => AppIcon.ImageFile,
        FileFormats.Shape => AppIcon.Shapefile,
        FileFormats.OfflineReferenceLayer => AppIcon.MapLayer,
        FileFormats.Txt => AppIcon.TextFile,
        FileFormats.Geopackage => AppIcon.GeoPackage,
        FileFormats.AttachmentsZip => AppIcon.ZipFile,
        FileFormats.Dxf => AppIcon.CadFile,
        FileFormats.GeoImage => AppIcon.ImageFile,
        FileFormats.GeoJson => AppIcon.JsonFile,
        FileFormats.FileGeoDatabase => AppIcon.GeoFile,
        _ => AppIcon.GenericFile,
    };

    /// <summary>
    /// KML and GeoJSON are defined on WGS84 longitude and latitude, so their exports take no other
    /// coordinate system.
    /// </summary>
    public static bool RequiresGeographicCoordinateSystem(this FileFormats? format) =>
        format is FileFormats.KmlKmz or FileFormats.GeoJson;

    /// <summary>
    /// Formats whose output carries coordinates, so the user can choose how they are written.
    /// </summary>
    public static bool SupportsCoordinateSystemSelection(FileFormats? format) => format is FileFormats.Pdf
        or FileFormats.Excel or FileFormats.Csv or FileFormats.KmlKmz or FileFormats.Shape or FileFormats.Geopackage
        or FileFormats.Dxf or FileFormats.GeoJson or FileFormats.FileGeoDatabase;
}
