/*
 * Turns the formats of a browse request into one file dialog filter string. Each FileFormats value
 * is mapped to a FilePickerFilter, and the resulting array goes to
 * WpfFilePickerService.BuildFilterString. A null format list is treated as an empty one.
 */
using Galsanex.Services;
using Galsanex.ViewModel;
using Galsanex.Wpf.Services;

namespace Galsanex.Wpf;

public static class BrowseFileEventArgsExtensions
{
    /// <summary>
    /// The file dialog filter for the formats a browse request asks for, e.g.
    /// "Csv File (*.csv)|*.csv"; no formats (or Any) allow all files.
    /// </summary>
    public static string ToFilter(this BrowseFileEventArgs e) =>
        WpfFilePickerService.BuildFilterString((e.FileFormats ?? []).Select(ToPickerFilter).ToArray());

    /// <summary>
    /// Some formats share one filter (MbTiles with OfflineReferenceLayer, ImageFiles with
    /// GeoImage), so the array can hold the same filter twice. Any value without an arm, including
    /// a newly added one, maps to Any.
    /// </summary>
    private static FilePickerFilter ToPickerFilter(FileFormats format) => format switch
    {
        FileFormats.Pdf => FilePickerFilter.Pdf,
        FileFormats.Excel => FilePickerFilter.Excel,
        FileFormats.Json => FilePickerFilter.Json,
        FileFormats.Database => FilePickerFilter.ProjectFile,
        FileFormats.KmlKmz => FilePickerFilter.KeyholeMarkup,
        FileFormats.Csv => FilePickerFilter.Csv,
        FileFormats.MbTiles or FileFormats.OfflineReferenceLayer => FilePickerFilter.OfflineReferenceLayer,
        FileFormats.ImageFiles or FileFormats.GeoImage => FilePickerFilter.Image,
        FileFormats.Shape => FilePickerFilter.Shp,
        FileFormats.RecordTypeFiles => FilePickerFilter.TemplateFile,
        FileFormats.Txt => FilePickerFilter.Text,
        FileFormats.Geopackage => FilePickerFilter.GeoPackage,
        FileFormats.AttachmentsZip => FilePickerFilter.Zip,
        FileFormats.Dxf => FilePickerFilter.Dxf,
        FileFormats.GeoJson => FilePickerFilter.GeoJson,
        _ => FilePickerFilter.Any
    };
}
