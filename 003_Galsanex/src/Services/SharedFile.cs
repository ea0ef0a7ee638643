/*
 * Carries a shared file's URI, MIME type, file name and content stream.
 */
namespace Galsanex.Services;

public record SharedFile(Uri Uri, string Mime, string FileName, Stream Stream);
