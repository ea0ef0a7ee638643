/*
 * Maps a file path to the AppIcon for its type, judged only by the extension.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.Wpf.Views.Converters;

public class FileExtensionToAppIconConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// Non-string values, null and empty strings get AppIcon.None rather than file_unknown.
		if (value is not string path || string.IsNullOrEmpty(path)) return AppIcon.None;
		
		// GetExtension returns the last extension with its dot, so "Report.Final.PDF" becomes
		// "pdf". A path without an extension gives an empty string and falls to file_unknown.
		var fileExt = Path.GetExtension(path).Trim('.').ToLowerInvariant();
		switch (fileExt)
		{
			case "bmp":
			case "jpg":
			case "gif":
			case "png":
			case "svg":
			case "jpeg":
			case "wbmp":
				return AppIcon.media;
			case "csv":
				return AppIcon.file_csv;
			case "pdf":
				return AppIcon.file_pdf;
			case "doc":
			case "docx":
				return AppIcon.file_doc;
			case "xls":
			case "xlsx":
				return AppIcon.file_excel;
			case "ppt":
			case "pptx":
				return AppIcon.file_ppt;
			case "rtf":
			case "txt":
				return AppIcon.file_text;
			case "json":
				return AppIcon.json;
			case "xml":
				return AppIcon.xml;
			case "kml":
				return AppIcon.Kml;
			case "kmz":
				return AppIcon.kmz;
			case "mkv":
			case "mp4":
			case "mpg":
			case "mpeg":
				return AppIcon.video;
			case "mp3":
			case "wav":
				return AppIcon.music;
			case "rar":
			case "zip":
				return AppIcon.file_zip;
			// Any extension not listed, such as "tif", gets file_unknown.
			default:
				return AppIcon.file_unknown;
		}
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> throw new NotSupportedException();
}
