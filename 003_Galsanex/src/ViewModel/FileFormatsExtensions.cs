using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

/// <summary>
/// Names and icons of the <see cref="FileFormats"/> as the export menu shows them.
/// </summary>
public static class FileFormatsExtensions
{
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
}
