using System;
using System.Collections.Generic;

namespace Galsanex.Data;

/// <summary>
/// MIME types of the files that are attached to records.
/// </summary>
public static class MimeTypeExtensions
{
    private const string Binary = "application/octet-stream";

    private static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["jpg"] = "image/jpeg",
        ["jpeg"] = "image/jpeg",
        ["png"] = "image/png",
        ["gif"] = "image/gif",
        ["bmp"] = "image/bmp",
        ["tif"] = "image/tiff",
        ["tiff"] = "image/tiff",
        ["webp"] = "image/webp",
        ["heic"] = "image/heic",
        ["svg"] = "image/svg+xml",
        ["mp4"] = "video/mp4",
        ["mov"] = "video/quicktime",
        ["3gp"] = "video/3gpp",
        ["mp3"] = "audio/mpeg",
        ["m4a"] = "audio/mp4",
        ["aac"] = "audio/aac",
        ["wav"] = "audio/wav",
        ["pdf"] = "application/pdf",
        ["txt"] = "text/plain",
        ["csv"] = "text/csv",
        ["json"] = "application/json",
        ["geojson"] = "application/geo+json",
        ["xml"] = "application/xml",
        ["kml"] = "application/vnd.google-earth.kml+xml",
        ["kmz"] = "application/vnd.google-earth.kmz",
        ["zip"] = "application/zip",
        ["doc"] = "application/msword",
        ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ["xls"] = "application/vnd.ms-excel",
        ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
    };

    /// <summary>
    /// The MIME type of a file extension, given with or without its leading dot ("jpg" and ".JPG"
    /// both give image/jpeg). Unknown or missing extensions give application/octet-stream.
    /// </summary>
    public static string ToMimeType(this string? extension)
    {
        var key = extension?.TrimStart('.');
        return !string.IsNullOrEmpty(key) && MimeTypes.TryGetValue(key, out var mimeType) ? mimeType : Binary;
    }
}
