using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galsanex.Properties;

namespace Galsanex.Services
{
    /// <summary>
    /// Record equality compares Extensions and MimeTypes by reference, so two filters built from
    /// equal but separate arrays are not equal.
    /// </summary>
    public record FilePickerFilter(string Name, IReadOnlyList<string> Extensions, IReadOnlyList<string> MimeTypes)
    {
        /// <summary>
        /// Each filter is Lazy because several are built from filters declared further down; plain
        /// static fields would see those as null. A filter must never end up depending on itself,
        /// or Value throws InvalidOperationException.
        /// </summary>
        private static readonly Lazy<FilePickerFilter> BinaryFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("Binary File", new[] { "bin" }, new[] { "application/octet-stream" }));
        /// <summary>
        /// Text is folded in, so a file reported as text/plain also passes as Csv.
        /// </summary>
        private static readonly Lazy<FilePickerFilter> CsvFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("Csv File", new[] { "csv" }, CombineMimeTypes(new[] { "text/comma-separated-values", "application/csv", "text/csv" }, Text)));
        private static readonly Lazy<FilePickerFilter> ExcelFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("Excel File", new[] { "xlsx", "xls" }, new[] { "application/vnd.ms-excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" }));
        private static readonly Lazy<FilePickerFilter> GeoPackageFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("GeoPackage/SQLite", new[] { "gpkg", "sqlite", "db3" }, new[] { "application/geopackage", "application/vnd.sqlite3" }));
        private static readonly Lazy<FilePickerFilter> ImageFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("Image Files", new[] { "bmp", "tiff", "png", "jpg", "jpeg", "gif" }, new[] {
            "image/bmp",
            "image/tiff",
            "image/png",
            "image/jpeg",
            "image/gif"
        }));
        private static readonly Lazy<FilePickerFilter> IsgGeoidFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("ISG Geoid File", new[] { "isg" }, new[] { "application/octet-stream" }));
        private static readonly Lazy<FilePickerFilter> JsonFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("JSON File", new[] { "json" }, CombineMimeTypes(new[]{"application/json"}, Text)));
        /// <summary>
        /// Through Kmz this also takes in the zip and octet-stream types, so
        /// MatchesType("application/octet-stream") is true here.
        /// </summary>
        private static readonly Lazy<FilePickerFilter> KeyholeMarkupFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("Keyhole Markup File", new[] { "kml", "kmz" }, CombineMimeTypes(Kml, Kmz)));
        private static readonly Lazy<FilePickerFilter> KmlFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("Keyhole Markup (KML) File", new[] { "kml" }, CombineMimeTypes(new[] { "application/vnd.google-earth.kml+xml", "text/xml" })));
        private static readonly Lazy<FilePickerFilter> KmzFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("Keyhole Markup (KMZ) File", new[] { "kmz" }, CombineMimeTypes(new[] { "application/vnd.google-earth.kmz" }, Zip, Binary)));
        private static readonly Lazy<FilePickerFilter> MapBoxVectorTileFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter(StringResources.MapBoxVectorTiles, new[] { "mvt", "mbtile", "mbtiles" }, CombineMimeTypes(new[] { "application/vnd.mapbox-vector-tile" }, Binary)));
        /// <summary>
        /// Extensions come out as kml, kmz, csv, shp, zip, mvt, mbtile, mbtiles.
        /// </summary>
        private static readonly Lazy<FilePickerFilter> OfflineReferenceLayerFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter(
            "Offline Reference File",
            CombineExtensions(KeyholeMarkup, Csv, Shp, MapBoxVectorTile),
            CombineMimeTypes(KeyholeMarkup, Csv, Shp, MapBoxVectorTile)));

        private static readonly Lazy<FilePickerFilter> PdfFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("Adobe Acrobat File", new[] { "pdf" }, CombineMimeTypes(new[] { "application/pdf" }, Binary)));
        private static readonly Lazy<FilePickerFilter> ProjectFileFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("Galsanex Project File", new[] { "db" }, CombineMimeTypes(new[] { "application/vnd.sqlite3" }, Binary)));
        /// <summary>
        /// Extensions come out as kml, kmz, csv, shp, zip, db, gpkg, sqlite, db3, geojson. The shared
        /// sqlite3 type is kept only once.
        /// </summary>
        private static readonly Lazy<FilePickerFilter> RecordFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter(
            "Record File",
            CombineExtensions(KeyholeMarkup, Csv, Shp, ProjectFile, GeoPackage, GeoJson),
            CombineMimeTypes(KeyholeMarkup, Csv, Shp, ProjectFile, GeoPackage, GeoJson)));

        /// <summary>
        /// Because of the zip extension, every .zip path also matches Shp.
        /// </summary>
        private static readonly Lazy<FilePickerFilter> ShpFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("ESRI Shape File", new[] { "shp", "zip" }, CombineMimeTypes(new[] { "application/x-qgis" }, Binary, Zip)));
        /// <summary>
        /// Trimming leaves "json", the same form the other filters store.
        /// </summary>
        private static readonly Lazy<FilePickerFilter> TemplateFileFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("Galsanex Template File", new[] { ".json".Trim('.') }, CombineMimeTypes(Json, Text)));
        private static readonly Lazy<FilePickerFilter> TextFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("Text File", new[] { "txt" }, new[] { "text/plain" }));
        private static readonly Lazy<FilePickerFilter> ZipFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("Zip File", new[] { "zip" }, new[] { "application/zip", "application/octet-stream" }));

        private static readonly Lazy<FilePickerFilter> AnyFileFilter = new Lazy<FilePickerFilter>(() => new FilePickerFilter("Any File", new[] { "*" }, new[] { "*/*" }));

        /// <summary>
        ///  Allows for a raw binary file. Useful as the last fall-back filter after
        /// trying to filter for a specific type like Json, Csv, or Pdf.
        /// </summary>
        public static FilePickerFilter Binary => BinaryFilter.Value;
        /// <summary>
        /// Filters for a Csv file.
        /// </summary>
        public static FilePickerFilter Csv => CsvFilter.Value;
        /// <summary>
        ///  Filters for an Excel file.
        /// </summary>
        public static FilePickerFilter Excel => ExcelFilter.Value;
        /// <summary>
        /// Filters for a GeoPackage file.
        /// </summary>
        public static FilePickerFilter GeoPackage => GeoPackageFilter.Value;
        /// <summary>
        /// Filters for various types of image files.
        /// </summary>
        public static FilePickerFilter Image => ImageFilter.Value;
        /// <summary>
        ///  Filters for ISG geoid files.
        /// </summary>
        public static FilePickerFilter IsgGeoid => IsgGeoidFilter.Value;
        /// <summary>
        /// Filters for a Json file.
        /// </summary>
        public static FilePickerFilter Json => JsonFilter.Value;
        /// <summary>
        /// Filters for KML and KMZ files.
        /// </summary>
        public static FilePickerFilter KeyholeMarkup => KeyholeMarkupFilter.Value;
        /// <summary>
        /// Filters for KML files.
        /// </summary>
        public static FilePickerFilter Kml => KmlFilter.Value;
        /// <summary>
        /// Filters for KMZ files.
        /// </summary>
        public static FilePickerFilter Kmz => KmzFilter.Value;
        /// <summary>
        /// Filters for MVT and MBTILES files.
        /// </summary>
        public static FilePickerFilter MapBoxVectorTile => MapBoxVectorTileFilter.Value;
        /// <summary>
        /// Filters all known file types for offline reference layers
        /// </summary>
        public static FilePickerFilter OfflineReferenceLayer => OfflineReferenceLayerFilter.Value;
        /// <summary>
        /// Filters for PDF files.
        /// </summary>
        public static FilePickerFilter Pdf => PdfFilter.Value;
        /// <summary>
        ///  Filters for a Galsanex project file.
        /// </summary>
        public static FilePickerFilter ProjectFile => ProjectFileFilter.Value;
        /// <summary>
        /// Filters all known file types for records
        /// </summary>
        public static FilePickerFilter Record => RecordFilter.Value;
        /// <summary>
        /// Filters for ESRI shape files.
        /// </summary>
        public static FilePickerFilter Shp => ShpFilter.Value;
        /// <summary>
        ///  Filters for a Galsanex Template file.
        /// </summary>
        public static FilePickerFilter TemplateFile => TemplateFileFilter.Value;
        /// <summary>
        /// Filters for text files.
        /// </summary>
        public static FilePickerFilter Text => TextFilter.Value;
        /// <summary>
        /// Filters for zip files.
        /// </summary>
        public static FilePickerFilter Zip => ZipFilter.Value;

        /// <summary>
        /// Allows all files when selecting a file.
        /// </summary>
        public static FilePickerFilter Any => AnyFileFilter.Value;

        /// <summary>
        /// Dots are trimmed and case is folded before Distinct, which keeps first-seen order. With
        /// no filters the result is empty. A null filter throws.
        /// </summary>
        public static string[] CombineExtensions(params FilePickerFilter[] filters)
            => filters.SelectMany(f => f.Extensions.Select(e => e.Trim('.').ToLowerInvariant())).Distinct().ToArray();
        /// <summary>
        /// Types are lowercased but not trimmed.
        /// </summary>
        public static string[] CombineMimeTypes(params FilePickerFilter[] filters)
            => filters.SelectMany(f => f.MimeTypes.Select(m => m.ToLowerInvariant())).Distinct().ToArray();
        /// <summary>
        /// With no filters the result is false.
        /// </summary>
        public static bool MatchesAnyExtension(string path, params FilePickerFilter[] filters) => filters.Any(f => f.MatchesExtension(path));
        public static bool MatchesAnyType(string mime, params FilePickerFilter[] filters) => filters.Any(f => f.MatchesType(mime));
        /// <summary>
        /// The given types stay first. Union drops duplicates from both sides.
        /// </summary>
        private static string[] CombineMimeTypes(string[] mimeTypes, params FilePickerFilter[] filters)
            => mimeTypes.Select(m => m.ToLowerInvariant()).Union(CombineMimeTypes(filters)).ToArray();
        /// <summary>
        /// LocalPath throws for a relative Uri.
        /// </summary>
        public bool MatchesExtension(Uri uri) => !string.IsNullOrEmpty(uri.LocalPath) && MatchesExtension(uri.LocalPath);
        /// <summary>
        /// Only the last extension counts, so "a.tar.gz" is compared as "gz". A path ending in a
        /// dot has no extension and never matches. A null Extensions list gives false.
        /// </summary>
        public bool MatchesExtension(string path) => Path.HasExtension(path) && Extensions?.Any(e => e == "*" || string.Equals(Path.GetExtension(path)?.Trim('.'), e.Trim('.'), StringComparison.OrdinalIgnoreCase)) is true;
        /// <summary>
        /// Matching is exact apart from case, so "text/csv; charset=utf-8" does not match
        /// "text/csv". A null type or null MimeTypes gives false.
        /// </summary>
        public bool MatchesType(string type) => MimeTypes?.Any(m => string.Equals(type, m, StringComparison.OrdinalIgnoreCase)) is true;

        /// <summary>
        /// Filters for AutoCAD drawing exchange files.
        /// </summary>
        public static FilePickerFilter Dxf { get; } = new("AutoCAD DXF File", new[] { "dxf" }, new[] { "image/vnd.dxf", "application/dxf", "application/octet-stream" });

        /// <summary>
        /// Filters for GeoJSON files.
        /// </summary>
        public static FilePickerFilter GeoJson { get; } = new("GeoJSON File", new[] { "geojson" }, new[] { "application/geo+json", "application/json", "text/plain" });

        /// <summary>
        /// Raster images a reference layer can be placed from (GeoTIFF, or an image with a world file).
        /// </summary>
        public static FilePickerFilter GeoImage { get; } = new("Georeferenced Image", new[] { "tif", "tiff", "png", "jpg", "jpeg" }, new[] { "image/tiff", "image/png", "image/jpeg" });
    }
}
